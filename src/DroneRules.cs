namespace Lorrato.RepoUtilityDrones { using System;public static class DroneRules{ public const string LinkAName="Item Utility Link A";public const string LinkBName="Item Utility Link B";
 public const float MinimumCable=0.65f,CableSlack=0.2f,ReelSpeed=0.75f;
/// <summary>
/// Non-finite distances fall back to 6, and finite ones clamp to 1 through 12.
/// </summary>
public static bool Finite(float n)=>!float.IsNaN(n)&&!float.IsInfinity(n);public static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);public static float Distance(float n)=>Finite(n)?Math.Max(1,Math.Min(12,n)):6;
 /// <summary>
 /// For a separation of 3 and a maximum of 12 the cable is 3.2; it never drops below 0.65 nor
 /// exceeds the clamped maximum.
 /// </summary>
 public static float CableLength(float separation,float maximum)=>Math.Max(MinimumCable,Math.Min(Distance(maximum),(Finite(separation)?Math.Max(0,separation):Distance(maximum))+CableSlack));
 /// <summary>
 /// Reeling only shortens a slack or taut cable, by at most 0.0375 per call since dt is capped at
 /// 0.05, and never pulls it below 1.25 unless it was already shorter.
 /// </summary>
 public static float ReelLength(float current,float separation,float dt,bool oneHeld,bool enemy)=>oneHeld&&!enemy&&Finite(current)&&Finite(separation)&&Finite(dt)&&dt>0&&separation<=current+0.08f?Math.Max(Math.Min(current,1.25f),current-ReelSpeed*Math.Min(dt,0.05f)):current;
/// <summary>
/// Drain always lands between 1 and 2; a mass of 1.5 on difficulty 1 gives 1.275.
/// </summary>
public static float EnemyDrain(float mass,int difficulty)=>Math.Max(1f,Math.Min(2,(Finite(mass)?Math.Max(0,mass):2)*(difficulty<=0?0.5f:difficulty==1?0.85f:1)));
public static float Noise(float n)=>Finite(n)?Math.Max(0.01f,Math.Min(0.35f,n)):0.08f;
public static bool Link(DroneKind k)=>k==DroneKind.LinkA||k==DroneKind.LinkB;
/// <summary>
/// A snapshot may be up to one second ahead of now and must be less than three seconds old.
/// </summary>
public static bool SnapshotTime(double time,double now)=>Finite(time)&&Finite(now)&&time<=now+1&&now-time<3;
 public static bool NativeName(string name)=>name!=null&&name.Length<100&&(name.StartsWith("Item Utility Link A/",StringComparison.Ordinal)||name.StartsWith("Item Utility Link B/",StringComparison.Ordinal));
 /// <summary>
 /// The counter is stored under "__next" and the issued token is the stored value plus one, so the
 /// first token is 1; a negative counter or one at int.MaxValue throws instead of wrapping.
 /// </summary>
 public static int NextToken(System.Collections.Generic.Dictionary<string,int> store){int token=store.TryGetValue("__next",out token)?token:0;if(token<0||token==int.MaxValue)throw new InvalidOperationException("Invalid pair sequence");store["__next"]=token+1;return token+1;}
 /// <summary>
 /// A name that already has a token keeps it; otherwise the lowest pending token for that side
 /// moves to the name, and zero means none is waiting.
 /// </summary>
 public static int AssignPending(System.Collections.Generic.Dictionary<string,int> store,string name,bool a){if(!NativeName(name))return 0;if(store.TryGetValue(name,out int existing)&&existing>0)return existing;string prefix=a?"pendingA/":"pendingB/";int best=int.MaxValue;string old=null;foreach(var item in store){if(item.Key.StartsWith(prefix,StringComparison.Ordinal)&&int.TryParse(item.Key.Substring(prefix.Length),out int t)&&t>0&&t<best){best=t;old=item.Key;}}if(old==null)return 0;store.Remove(old);store[name]=best;return best;}}}
