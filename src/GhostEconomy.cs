namespace Lorrato.RepoUtilityDrones { using System.Collections.Generic; using UnityEngine; using HarmonyLib;
/// <summary>
/// Haul totals are private game fields reached by name, so renaming them in the game breaks these
/// accessors at type load.
/// </summary>
public static class GhostExtraction{static readonly AccessTools.FieldRef<RoundDirector,int> CurrentHaul=AccessTools.FieldRefAccess<RoundDirector,int>("currentHaul");static readonly AccessTools.FieldRef<RoundDirector,int> MaximumHaul=AccessTools.FieldRefAccess<RoundDirector,int>("currentHaulMax");static readonly AccessTools.FieldRef<ValuableObject,float> Value=AccessTools.FieldRefAccess<ValuableObject,float>("dollarValueCurrent");static readonly AccessTools.FieldRef<ValuableObject,float> OriginalValue=AccessTools.FieldRefAccess<ValuableObject,float>("dollarValueOriginal"); static readonly HashSet<GameObject> held=new(); static readonly List<GameObject> remove=new();
 static bool Ghost(GameObject go)=>go!=null&&go.activeInHierarchy&&go.GetComponent<ValuableObject>()!=null&&DroneDirector.Instance!=null&&DroneDirector.Instance.HasEffect(go.GetComponent<PhysGrabObject>(),DroneKind.GhostValue);
 /// <summary>
 /// Items pulled out of the haul list are parked in held; once their effect ends, an item still
 /// inside an extractor is put back, otherwise it is simply forgotten.
 /// </summary>
 public static void Refresh(){ if(RoundDirector.instance==null||SemiFunc.RunIsShop()){ held.Clear();return;} var extracted=RoundDirector.instance.dollarHaulList; bool changed=false; remove.Clear(); foreach(var item in held){ if(item==null||!item.activeInHierarchy){remove.Add(item);continue;} if(Ghost(item)) continue; var check=item.GetComponent<RoomVolumeCheck>(); if(check!=null){ check.CheckSet(); if(NativeAccess.InExtractor.Invoke(check)&&!extracted.Contains(item)){ extracted.Add(item); changed=true;} } remove.Add(item);} foreach(var item in remove) held.Remove(item); for(int i=extracted.Count-1;i>=0;i--) if(Ghost(extracted[i])){ held.Add(extracted[i]); extracted.RemoveAt(i); changed=true; }
 // Only the host rewrites the totals, recomputing from the remaining list plus box values so ghost
 // items never count toward current or maximum haul.
 if(changed&&NativeAccess.Host){ int current=0,max=0; foreach(var item in extracted) if(item!=null){ var valuable=item.GetComponent<ValuableObject>(); if(valuable!=null){current+=(int)Value(valuable);max+=(int)OriginalValue(valuable);}} foreach(var box in RoundDirector.instance.valuableBoxHaulList) if(box!=null)current+=(int)box.CurrentValue; CurrentHaul(RoundDirector.instance)=current;MaximumHaul(RoundDirector.instance)=max; }}
 public static int SuppressedCount=>held.Count; public static void Clear(){held.Clear();remove.Clear();}}
/// <summary>
/// Refresh runs before every counting or destroying step, so a ghost item is out of the haul list
/// before the game can tally or consume it.
/// </summary>
[HarmonyPatch] static class GhostBeforeCountOrSuction{static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(RoundDirector),"Update");yield return AccessTools.Method(typeof(RoundDirector),"HaulCheck");yield return AccessTools.Method(typeof(ExtractionPoint),"HaulInternalStatsUpdate");yield return AccessTools.Method(typeof(ExtractionPoint),"DestroyTheFirstPhysObjectsInHaulList");yield return AccessTools.Method(typeof(ExtractionPoint),"DestroyAllPhysObjectsInHaulList");}
  static void Prefix()=>GhostExtraction.Refresh(); }}
