namespace Lorrato.RepoUtilityDrones { using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Reflection.Emit;using UnityEngine;using HarmonyLib;
/// <summary>
/// Pairs are keyed by both collider instance ids, and only pairs this class turned off are tracked,
/// so collisions ignored by other code are never restored here.
/// </summary>
public static class GhostPhase{static readonly AccessTools.FieldRef<PlayerAvatar,PlayerTumble> Tumble=AccessTools.FieldRefAccess<PlayerAvatar,PlayerTumble>("tumble"); sealed class Pair{public Collider Cargo,Player;public PhysGrabObject Target;public bool Local;} static readonly Dictionary<long,Pair> owned=new();static readonly HashSet<long> desired=new();static readonly Dictionary<Collider,bool> players=new();static readonly List<long> remove=new();static float nextScan;public static int OwnedCollisionPairs=>owned.Count;
 /// <summary>
 /// Cargo id fills the upper 32 bits and player id the lower 32; casting through uint stops a
 /// negative player id from sign-extending over the cargo half.
 /// </summary>
 static long Key(Collider cargo,Collider player)=>((long)(uint)cargo.GetInstanceID()<<32)|(uint)player.GetInstanceID();
 /// <summary>
 /// A collider found under both a local and a remote root stays marked local.
 /// </summary>
 static void AddPlayers(Component root,bool local){if(root==null)return;foreach(var c in root.GetComponentsInChildren<Collider>(true))if(c!=null&&c.enabled&&c.gameObject.activeInHierarchy&&!c.isTrigger)players[c]=players.TryGetValue(c,out var old)?old||local:local;}
 /// <summary>
 /// The scan is throttled to ten times a second on unscaled time; immediate bypasses the throttle.
 /// </summary>
 public static void Refresh(bool immediate=false){if(!immediate&&Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+0.1f;
  players.Clear();desired.Clear();if(GameDirector.instance!=null)foreach(var p in GameDirector.instance.PlayerList)if(p!=null){bool local=!NativeAccess.Multiplayer||(p.photonView!=null&&p.photonView.IsMine);AddPlayers(p,local);AddPlayers(Tumble(p),local);AddPlayers(p.playerPhysPusher,local);}
  AddPlayers(PlayerController.instance,true);
  // Only cargo colliders on the target's own rigidbody are used, so attached objects with separate
  // bodies keep colliding with players.
  var self=DroneDirector.Instance;if(self!=null)foreach(var d in UtilityDrone.Active)if(d!=null&&d.Kind==DroneKind.GhostValue){var target=self.EffectTarget(d);if(target!=null&&self.HasEffect(target,DroneKind.GhostValue))foreach(var cargo in target.GetComponentsInChildren<Collider>(true))if(cargo!=null&&cargo.enabled&&!cargo.isTrigger&&cargo.gameObject.activeInHierarchy&&cargo.attachedRigidbody==target.rb)foreach(var player in players){long key=Key(cargo,player.Key);desired.Add(key);if(owned.TryGetValue(key,out var pair)){pair.Local=player.Value;if(!Physics.GetIgnoreCollision(cargo,player.Key))Physics.IgnoreCollision(cargo,player.Key,true);}else if(!Physics.GetIgnoreCollision(cargo,player.Key)){Physics.IgnoreCollision(cargo,player.Key,true);owned.Add(key,new Pair{Cargo=cargo,Player=player.Key,Target=target,Local=player.Value});}}}
  // A pair no longer wanted is restored only after the player has left the cargo, so the player is
  // not pushed out by a sudden overlap; pairs with a dead collider are dropped without restoring.
  remove.Clear();foreach(var item in owned){var pair=item.Value;if(!desired.Contains(item.Key)){if(!Alive(pair.Cargo)||!Alive(pair.Player))remove.Add(item.Key);else if(!Overlapping(pair.Player,pair.Cargo)){Physics.IgnoreCollision(pair.Cargo,pair.Player,false);remove.Add(item.Key);}}}
  foreach(var key in remove)owned.Remove(key);}
 static bool Alive(Collider c)=>c!=null&&c.enabled&&c.gameObject.activeInHierarchy;
 static bool Overlapping(Collider player,Collider cargo){if(!player.bounds.Intersects(cargo.bounds))return false;
  // Penetration can only be computed for primitive or convex colliders; anything else falls back
  // to the bounds test and is treated as overlapping.
  if(player is CapsuleCollider||player is BoxCollider||player is SphereCollider||(player is MeshCollider m&&m.convex))return Physics.ComputePenetration(player,player.transform.position,player.transform.rotation,cargo,cargo.transform.position,cargo.transform.rotation,out _,out _);
  return true;}
 /// <summary>
 /// Cargo stays ignored for grounding while a local player still phases through it, even after the
 /// effect ended, so standing inside it does not count as ground.
 /// </summary>
 public static bool IgnoreLocalGround(Collider c){var target=c==null?null:c.GetComponentInParent<PhysGrabObject>();if(target==null)return false;if(DroneDirector.Instance?.HasEffect(target,DroneKind.GhostValue)==true)return true;return owned.Values.Any(p=>p.Local&&p.Target==target&&Alive(p.Player));}
 public static Collider[] GroundOverlap(Vector3 position,float radius,int mask,QueryTriggerInteraction query)=>Physics.OverlapSphere(position,radius,mask,query).Where(c=>!IgnoreLocalGround(c)).ToArray();
 public static void Clear(){foreach(var pair in owned.Values)if(Alive(pair.Cargo)&&Alive(pair.Player))Physics.IgnoreCollision(pair.Cargo,pair.Player,false);owned.Clear();desired.Clear();players.Clear();remove.Clear();nextScan=0;}}
[HarmonyPatch] static class GhostGrounding{static MethodBase TargetMethod()=>AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerCollisionGrounded),"ColliderCheck"));
 /// <summary>
 /// The patch insists on exactly one replaced overlap call and throws otherwise, so a changed game
 /// method fails loudly instead of grounding silently wrong.
 /// </summary>
 static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions){var original=AccessTools.Method(typeof(Physics),"OverlapSphere",new[]{typeof(Vector3),typeof(float),typeof(int),typeof(QueryTriggerInteraction)});var replacement=AccessTools.Method(typeof(GhostPhase),nameof(GhostPhase.GroundOverlap));int matches=0;foreach(var instruction in instructions){if(instruction.Calls(original)){instruction.opcode=OpCodes.Call;instruction.operand=replacement;matches++;}yield return instruction;}if(matches!=1)throw new InvalidOperationException("Native grounding changed; expected one overlap call, found "+matches);}}}
