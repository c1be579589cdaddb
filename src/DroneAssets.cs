/*
 * Creates one utility drone item per DroneKind by cloning a native drone item and its prefab. Each
 * clone is registered through REPOLib and bound into the StatsManager item catalog. TryRegister
 * picks the source drone and calls Register for each missing kind, then BindCurrentCatalog writes
 * the items into itemDictionary and points the singleplayer pool and the path lookup at the
 * dormant templates. Ready and TemplatesReady check the shared Registered and Templates maps,
 * which are keyed by DroneKind. The localization members rewrite names and descriptions on the
 * items, the templates and the active drones when the locale switches between English and
 * Japanese.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Lorrato.RepoUtilityDrones.DroneRules;

namespace Lorrato.RepoUtilityDrones
{
 public static class DroneAssets
 {
  /// <summary>
  /// TemplatesByPath ignores case and holds each template under both its resource path and its item
  /// name. SingleplayerPoolField reads a private RunManager field and can be null.
  /// ExpectedKindCount is the number of DroneKind values. holder is the inactive parent of every
  /// template.
  /// </summary>
  public const string LinkAName="Item Utility Link A", LinkBName="Item Utility Link B", AnchorName="Item Utility Anchor"; public static readonly Dictionary<DroneKind,Item> Registered=new Dictionary<DroneKind,Item>(); public static readonly Dictionary<DroneKind,GameObject> Templates=new Dictionary<DroneKind,GameObject>(); static readonly Dictionary<string,GameObject> TemplatesByPath=new Dictionary<string,GameObject>(StringComparer.OrdinalIgnoreCase); static readonly System.Reflection.FieldInfo SingleplayerPoolField=AccessTools.Field(typeof(RunManager),"singleplayerPool"); static readonly int ExpectedKindCount=Enum.GetValues(typeof(DroneKind)).Length; static Transform holder; public static string Status{get;private set;}="Waiting for native catalog";
  /// <summary>
  /// Holds only when every kind has an item with a prefab and a live template. A destroyed Unity
  /// template compares equal to null, so it makes this false.
  /// </summary>
  static bool TemplatesReady { get { return Registered.Count==ExpectedKindCount && Templates.Count==ExpectedKindCount && Templates.Values.All(t=>t!=null) && Registered.Values.All(i=>i!=null && i.prefab!=null); } }
  /// <summary>
  /// Also requires that the catalog entry under each item's name is that exact item instance, not
  /// just an entry with the same name.
  /// </summary>
  public static bool Ready { get { return TemplatesReady && StatsManager.instance!=null && Registered.Values.All(i=>StatsManager.instance.itemDictionary.TryGetValue(i.name,out var registered)&&registered==i); } }
  public static bool TryGetTemplateByPath(string path,out GameObject prefab){ GameObject template; if(!string.IsNullOrEmpty(path)&&TemplatesByPath.TryGetValue(path,out template)&&template!=null){ prefab=template; return true; } prefab=null; return false; }
  /// <summary>
  /// Returns null when there is no RunManager, when the field could not be found, or when its value
  /// is not this dictionary type.
  /// </summary>
  static Dictionary<string,UnityEngine.Object> GetSingleplayerPool(){ return RunManager.instance!=null && SingleplayerPoolField!=null ? SingleplayerPoolField.GetValue(RunManager.instance) as Dictionary<string,UnityEngine.Object> : null; }
  /// <summary>
  /// Rejects null items, items already registered here, and any prefab under the "Items/Item
  /// Utility " path, so a clone never becomes a source. A pooled instance takes precedence over
  /// Resources.Load.
  /// </summary>
  static GameObject SafeGetNativeDronePrefab(Item item){
   if(item==null||item.prefab==null||Registered.Values.Contains(item))return null;
   string path=item.prefab.ResourcePath;
   if(string.IsNullOrEmpty(path)||path.StartsWith("Items/Item Utility ",StringComparison.OrdinalIgnoreCase))return null;
   var pool=GetSingleplayerPool();
   if(pool!=null && pool.TryGetValue(path,out UnityEngine.Object pooled) && pooled is GameObject pooledObject && pooledObject!=null) return pooledObject;
   return Resources.Load<GameObject>(path);
  }
  public static bool TryRegister()
  {
   // Once templates exist, a call only rebinds them into the catalog that StatsManager currently
   // holds.
   if(StatsManager.instance==null){Status="Waiting for StatsManager";return false;}
   if(TemplatesReady) return BindCurrentCatalog();
   // Merges the game catalog with REPOLib's items and drops duplicates. It keeps only prefabs with
   // ItemDrone and without UtilityDrone, sorted by name in ordinal order, so the same source is
   // picked for the same catalog.
   var candidates=StatsManager.instance.itemDictionary.Values.Concat(REPOLib.Modules.Items.AllItems).Distinct().Select(i=>(Item:i,Prefab:SafeGetNativeDronePrefab(i))).Where(x=>x.Item!=null && x.Prefab!=null && x.Prefab.GetComponent<ItemDrone>()!=null && x.Prefab.GetComponent<UtilityDrone>()==null).OrderBy(x=>x.Item.name,StringComparer.Ordinal).ToArray();
   // A zero-gravity drone is preferred. With no candidates, the default tuple's Item is null and
   // registration stops at the next line.
   Item source=candidates.FirstOrDefault(x=>x.Prefab.GetComponent<ItemDroneZeroGravity>()!=null).Item ?? candidates.FirstOrDefault().Item;
   if(source==null){Status="Native drone unavailable; catalog count="+REPOLib.Modules.Items.AllItems.Count;return false;}
   // The inactive holder keeps its cloned children dormant, and DontDestroyOnLoad keeps them alive
   // across scene loads.
   if(holder==null){holder=new GameObject("Utility Drone dormant templates").transform;holder.gameObject.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(holder.gameObject);}
   // Rebuilds only kinds that are missing or whose template was destroyed. An exception from
   // Register leaves this loop and this method.
   foreach(DroneKind kind in Enum.GetValues(typeof(DroneKind))) if(!Registered.ContainsKey(kind) || !Templates.TryGetValue(kind,out GameObject template) || template==null) Register(source,kind);
   return BindCurrentCatalog();
  }
  /// <summary>
  /// TryRegister for the catalog patches: a failure is logged as the director logs it, and the
  /// game's catalog method runs on.
  /// </summary>
  internal static void TryRegisterLogged(){ try{ TryRegister(); }catch(Exception exception){ Plugin.Log.LogError("Drone registration failed: "+exception); } }
  static void SyncPrefabPools(Item item,GameObject template){
   if(item==null||item.prefab==null||template==null)return;
   // Falls back to "Items/" plus the item name when the prefab reports no path.
   var path=item.prefab.ResourcePath; if(string.IsNullOrEmpty(path))path="Items/"+item.name;
   TemplatesByPath[path]=template; TemplatesByPath[item.name]=template;
   // Overwrites the pool entry so that a spawn by this path gets the template.
   var pool=GetSingleplayerPool(); if(pool!=null)pool[path]=template;
  }
  static bool BindCurrentCatalog(){
   var stats=StatsManager.instance; if(stats==null)return false;
   // Stops at the first name already held by a different item. Entries written before that one
   // stay bound, and Status records the conflict.
   foreach(var entry in Registered){ var item=entry.Value; if(item==null)continue; if(Templates.TryGetValue(entry.Key,out GameObject template) && template!=null) SyncPrefabPools(item,template); if(stats.itemDictionary.TryGetValue(item.name,out Item existing) && existing!=null && existing!=item){ Status="Conflicting native item ID: "+item.name;return false; } stats.itemDictionary[item.name]=item; }
   // Forces relabeling and returns Ready rather than true, so a catalog entry that did not take
   // still reports failure.
   RefreshLocalization(true); Status="Ready: six persistent drone templates (five kits) in the current item catalog"; return Ready;
  }
  public static bool IsJapanese()
  {
   // Any locale code starting with "ja" counts as Japanese. A missing code or an exception falls
   // back to English.
   try{var code=SemiFunc.LocaleGetCode();return !string.IsNullOrEmpty(code)&&code.StartsWith("ja",StringComparison.OrdinalIgnoreCase);}catch{return false;}
  }
  public static string ResolveName(DroneKind kind)
  {
   bool ja=IsJapanese();
   // The default branch covers Silencer and any kind not listed.
   switch(kind){case DroneKind.LinkA:return ja?"リンクドローンセット (A + B)":"Link Drone Set (A + B)";case DroneKind.LinkB:return ja?"リンクドローン B":"Link Drone B";case DroneKind.GhostValue:return ja?"ゴーストドローン":"Ghost Drone";case DroneKind.Anchor:return ja?"アンカードローン":"Anchor Drone";case DroneKind.Escort:return ja?"エスコートドローン":"Escort Drone";default:return ja?"サイレンサードローン":"Silencer Drone";}
  }
  public static string ResolveDescription(DroneKind kind)
  {
   bool ja=IsJapanese();
   // Both link kinds share one description.
   if(DroneRules.Link(kind))return ja?"A + Bの牽引ペアキット。カート、貴重品、武器、ツール、敵同士を連結。片方を掴むと強力なウインチで素早く巻き取り、もう片方を手元まで引き寄せる。敵は抵抗し電力を余分に消費。":"A + B towing kit: link carts, valuables, weapons, tools or physical enemies. Grab one end and a fast winch reels the other close behind you. Enemies tug back and use extra power.";
   if(kind==DroneKind.GhostValue)return ja?"プレイヤーに付けると、まだ気づいていない敵から見つからなくなる（電力消費大）。貴重品に付けると、プレイヤーがすり抜けられ、オフにするまで抽出を保留する。":"Attach to a player: enemies that have not spotted them yet cannot see them (high power use). Attach to a valuable: players pass through it and its extraction is held until off.";
   if(kind==DroneKind.Escort)return ja?"貴重品に付けると、壁をよけるルートで抽出機まで自動で運ぶ（稼働中の抽出機、なければ一番近い抽出機）。掴むと一時停止。運び終わると起動したプレイヤーの所へ戻って電源が切れる。":"Attach to a valuable: it floats it along the level's walking routes, around walls, to the extraction point (active one, else nearest). Grab to pause. Then flies back to whoever switched it on and turns off.";
   if(kind==DroneKind.Anchor)return ja?"敵に付けると移動速度を半分にする（スタンなし・電力を余分に消費）。カート・貴重品・ドア・武器に付けると、坂道や段差で電磁固定し、運搬中の回転ブレを抑える。":"Attach to an enemy to halve its movement speed (no stun, extra power). On carts, valuables, doors or gear: locks parked cargo on slopes, braces doors and damps sway while carried.";
   return ja?"C.A.R.T.に付けると荷台の中身もまとめて消音。プレイヤーの声や動作音、貴重品・武器・敵の発する音も消し、周囲の敵に気づかれにくくする。":"On a C.A.R.T., also silences everything riding in it. Quiets a player's voice and body sounds, or a valuable, weapon or enemy's own sounds, so enemies hear far less.";
  }
  /// <summary>
  /// Stays null until the first refresh, so the first call always relabels.
  /// </summary>
  static bool? lastLocaleJa;
  public static void RefreshLocalization(bool force=false)
  {
   bool ja=IsJapanese();
   // Without force, nothing is done while the locale stays on the same side of the
   // English/Japanese split.
   if(!force && lastLocaleJa.HasValue && lastLocaleJa.Value==ja)return;
   lastLocaleJa=ja;
   foreach(var entry in Registered)
   {
    if(entry.Value==null)continue;
    string name=ResolveName(entry.Key);
    string desc=ResolveDescription(entry.Key);
    // itemNameLocalized is cleared alongside the new itemName.
    entry.Value.itemName=name; entry.Value.itemNameLocalized=null; entry.Value.description=desc;
    GameObject template; if(Templates.TryGetValue(entry.Key,out template) && template!=null){ var attrs=template.GetComponent<ItemAttributes>(); if(attrs!=null) ApplyLocalization(attrs,entry.Key); }
   }
   // Deployed drones are relabeled too, using their own Kind.
   foreach(var drone in UtilityDrone.Active) if(drone!=null){ var attrs=drone.GetComponent<ItemAttributes>(); if(attrs!=null) ApplyLocalization(attrs,drone.Kind); }
  }
  /// <summary>
  /// Writes the name and description to the item asset, and the name into the attribute fields
  /// reached through NativeAccess. It empties the tag and prompt fields.
  /// </summary>
  public static void ApplyLocalization(ItemAttributes attributes,DroneKind kind)
  {
   if(attributes==null)return;
   string name=ResolveName(kind); string desc=ResolveDescription(kind);
   if(attributes.item!=null){ attributes.item.itemName=name; attributes.item.itemNameLocalized=null; attributes.item.description=desc; }
   NativeAccess.ItemName(attributes)=name; NativeAccess.CachedItemName(attributes)=name;
   NativeAccess.ItemTag(attributes)=string.Empty; NativeAccess.PromptName(attributes)=string.Empty;
  }
  /// <summary>
  /// A deployed UtilityDrone decides first. Otherwise the item matches a registered one by instance
  /// or by name. With no match, kind is LinkA and the result is false.
  /// </summary>
  public static bool TryGetKind(ItemAttributes attributes,out DroneKind kind){ if(attributes!=null){ var deployed=attributes.GetComponent<UtilityDrone>(); if(deployed!=null){kind=deployed.Kind;return true;} if(attributes.item!=null) foreach(var entry in Registered) if(entry.Value==attributes.item || entry.Value.name==attributes.item.name){kind=entry.Key;return true;} } kind=DroneKind.LinkA; return false; }
  /// <summary>
  /// Snapshots the value under this name in every StatsManager dictionary whose key starts with
  /// "item". Each undo action restores the old value, or removes the key if it was absent.
  /// </summary>
  static List<Action> PreserveExistingStats(string itemName){ var undo=new List<Action>(); if(StatsManager.instance==null)return undo; foreach(var pool in NativeAccess.Dictionaries(StatsManager.instance)){ if(!pool.Key.StartsWith("item",StringComparison.Ordinal))continue; var data=pool.Value; bool existed=data.TryGetValue(itemName,out int old); undo.Add(()=>{ if(existed)data[itemName]=old;else data.Remove(itemName);}); } return undo; }
  /// <summary>
  /// Any kind not listed, which includes both link kinds, gets orange.
  /// </summary>
  public static Color Color(DroneKind kind){ switch(kind){case DroneKind.Escort:return new Color(1f,.9f,.25f);case DroneKind.Anchor:return new Color(.22f,.8f,1f);case DroneKind.Silencer:return new Color(.2f,.95f,.55f);case DroneKind.GhostValue:return new Color(.65f,.45f,1f);default:return new Color(1f,.65f,.12f);} }
  static void Register(Item source,DroneKind kind)
  {
   // SetActive(true) marks only the clone active. It stays inactive in the hierarchy under the
   // inactive holder until instantiated elsewhere.
   GameObject prefab=UnityEngine.Object.Instantiate(SafeGetNativeDronePrefab(source) ?? source.prefab.Prefab,holder,false); prefab.SetActive(true);
   prefab.name=kind==DroneKind.LinkA?LinkAName:kind==DroneKind.LinkB?LinkBName:kind==DroneKind.Escort?EscortName:"Item Utility "+kind;
   // The item, its value asset and, on the next line, its color preset are clones, so these edits
   // leave the source item's assets unchanged. valueMin and valueMax are both set to
   // ShopValue(kind).
   var item=UnityEngine.Object.Instantiate(source); item.name=prefab.name; item.itemName=ResolveName(kind); item.itemNameLocalized=null; item.description=ResolveDescription(kind); item.value=UnityEngine.Object.Instantiate(source.value); item.value.valueMin=item.value.valueMax=DroneRules.ShopValue(kind);
   item.colorPreset=UnityEngine.Object.Instantiate(source.colorPreset); item.colorPreset.colorMain=Color(kind); item.colorPreset.colorLight=Color(kind); item.colorPreset.colorDark=Color(kind)*0.6f;
   // LinkB never appears in the shop, while LinkA is named as the A + B set.
   item.maxAmount=24; item.maxAmountInShop=kind==DroneKind.LinkB?0:3; item.minPlayerCount=1; item.disabled=false; item.maxPurchase=false; item.physicalItem=true; item.itemSecretShopType=SemiFunc.itemSecretShopType.none;
   var attrs=prefab.GetComponent<ItemAttributes>(); attrs.item=item; ApplyLocalization(attrs,kind);
   // Because && binds tighter than ||, any ITargetingCondition is removed whatever its name.
   // ItemDrone-named behaviours go too, except ItemDrone itself.
   foreach(var component in prefab.GetComponents<MonoBehaviour>()) if(!(component is ItemDrone) && component.GetType().Name.StartsWith("ItemDrone",StringComparison.Ordinal) || component is ITargetingCondition) UnityEngine.Object.DestroyImmediate(component);
   // The drain preset is cloned before it is edited. Rates are 0.12 for link kinds, 0.25 for
   // Escort, 0.13 for Anchor and 0.15 otherwise.
   var drone=prefab.GetComponent<ItemDrone>(); drone.targetPlayers=PlayerTarget(kind); drone.targetEnemies=Link(kind)||kind==DroneKind.Silencer||kind==DroneKind.Anchor; drone.targetValuables=true; drone.targetNonValuables=Link(kind)||kind==DroneKind.Silencer||kind==DroneKind.Anchor; drone.batteryDrainPreset=UnityEngine.Object.Instantiate(drone.batteryDrainPreset); drone.batteryDrainPreset.batteryDrainRate=Link(kind)?0.12f:kind==DroneKind.Escort?.25f:kind==DroneKind.Anchor?.13f:.15f;
   drone.droneIcon=DroneVisuals.Icon(kind); attrs.icon=null;
   prefab.AddComponent<UtilityDrone>().Kind=kind;
   // The undo list restores the item stats to their state before RegisterItem, whether it
   // succeeds, returns null or throws.
   var undo=PreserveExistingStats(item.name); PrefabRef modded=null;
   try { modded=REPOLib.Modules.Items.RegisterItem(attrs); }
   finally { foreach(var restore in undo)restore(); if(modded==null){UnityEngine.Object.Destroy(prefab);UnityEngine.Object.Destroy(item);} }
   if(modded==null)throw new InvalidOperationException("Cannot register "+prefab.name);
   // Registered and Templates are filled only after a successful registration, so TryRegister
   // retries this kind on its next call.
   item.prefab=modded; Registered[kind]=item; Templates[kind]=prefab; SyncPrefabPools(item,prefab);
   Plugin.Log.LogInfo("Registered "+item.itemName+"; shop stock="+item.maxAmountInShop);
  }
 }
}
