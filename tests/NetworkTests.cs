/*
 * Tests for the drone state protocol between a host and a client, both played out in one process
 * by switching Photon's local player. The host builds a link pair and an attached ghost drone, and
 * its state event is captured through EventReceived into the static last snapshot. The client side
 * then drops its own attachments and must rebuild them from snapshots alone, reject bad ones,
 * clear stale state and ask again. A second test feeds DroneProtocol.Valid one good snapshot and a
 * list of single-field changes, each of which must fail.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Lorrato.RepoUtilityDrones;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// Instance is dereferenced with ! because every test loads a level first.
    /// </summary>
    static DroneDirector Director => DroneDirector.Instance!;
    /// <summary>
    /// The state event comes from DroneNetwork's private static field, so the test can match its
    /// code and raise it by hand.
    /// </summary>
    static readonly NetworkedEvent StateEvent = (NetworkedEvent)typeof(DroneNetwork).GetField("state", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    static readonly AccessTools.FieldRef<ItemDrone, Transform> MagnetTransform = AccessTools.FieldRefAccess<ItemDrone, Transform>("magnetTarget");

    static DroneSnapshot? last;
    /// <summary>
    /// State payloads are object arrays whose second element is the JSON body; only events with the
    /// state code overwrite last, so other dispatched traffic is ignored.
    /// </summary>
    static void Last(EventData data) { if (data.Code == StateEvent.EventCode) last = JsonConvert.DeserializeObject<DroneSnapshot>((string)((object[])data.CustomData)[1]); }

    [Fact]
    public void HostSnapshotIsAppliedOnAClientThatAsksEveryThreeSecondsAndDropsItWhenStale()
    {
        Host.Level();
        var console = System.Console.Out; var log = new System.IO.StringWriter();
        try
        {
            var cart = GameHost.SpawnCart(Vector3.zero);
            var load = GameHost.SpawnValuable(new Vector3(3f, 0.3f, 0f), 100f);
            var valuable = GameHost.SpawnValuable(new Vector3(-3f, 0.3f, 0f), 300f);
            var (a, b) = LinkTests.Pair(cart, load);
            UtilityDrone[] drones = { a, b, Host.Attached(DroneKind.GhostValue, valuable) };
            // The room opens in multiplayer mode and runs for a second so the host attaches drones
            // and forms the link before the host tuples, link ends and pair store are recorded for
            // comparison.
            GameManager.instance.gameMode = 1; PhotonNetwork.CreateRoom(3);
            EngineLoop.RunFor(1f);
            int token = a.PairToken;
            // Each host tuple holds attached object, magnet transform, anchor, state and pair
            // token in drone order, so index i later matches drones[i].
            var host = drones.Select(d => (d.AttachedObject, MagnetTransform(d.Drone), d.Anchor, d.Drone.currentState, d.PairToken)).ToArray();
            var link = Director.Links[token];
            Vector3 hostA = link.WorldA, hostB = link.WorldB;
            Assert.NotNull(link.Joint);
            var pairs = new Dictionary<string, int>(PairStore.Data!);

            // The same process as a client whose copies of the drones never attached.
            PhotonNetwork.SetLocalPlayer(2);
            // As actor 2, each drone's magnet is switched off via the private DeactivateMagnet,
            // its state set to Idle and its battery set to 100, and the pair store gets a single
            // stray pending entry. The client must restore all of this from the snapshot, so any
            // value left local fails the equality checks below.
            foreach (var d in drones) { AccessTools.Method(typeof(ItemDrone), "DeactivateMagnet").Invoke(d.Drone, null); d.Drone.StateSet(ItemDrone.State.Idle); d.Battery.batteryLife = 100f; }
            PairStore.Data!.Clear(); PairStore.Data!["pendingB/77"] = 1;
            EngineLoop.Frames(12);
            Assert.Empty(Director.Links);
            PhotonNetwork.EventReceived += Last;
            Assert.InRange(PhotonNetwork.DispatchEvents(), 5, 6); // at most one snapshot each 0.2 s
            PhotonNetwork.EventReceived -= Last;
            // After the dispatch, twelve frames let the client apply the snapshot; battery is
            // compared with the last sent value rather than 100.
            EngineLoop.Frames(12);
            for (int i = 0; i < drones.Length; i++)
            {
                var d = drones[i]; var sent = last!.Drones.Single(s => s.Drone == d.Id);
                Assert.True(d.Attached);
                Assert.Equal(host[i], (d.AttachedObject, MagnetTransform(d.Drone), d.Anchor, d.Drone.currentState, d.PairToken));
                Assert.Equal(sent.Battery, d.Battery.batteryLife);
            }
            link = Director.Links[token];
            var line = link.GetComponentInChildren<LineRenderer>();
            // On the client the link has no physics joint but its line is drawn in the pair
            // colour, its anchors lie within 0.001 units of the host's ends, the ghost effect is
            // back, and the pair store equals the host's, so the stray entry was dropped.
            Assert.Equal((null, true, DroneVisuals.PairColor(token)), (link.Joint, line.enabled, line.startColor));
            Assert.True(link.AnchorsBound && Vector3.Distance(link.WorldA, hostA) < 1e-3f && Vector3.Distance(link.WorldB, hostB) < 1e-3f);
            Assert.True(DroneDirector.AnyGhostActive && Director.HasEffect(valuable, DroneKind.GhostValue));
            Assert.Equal(pairs, PairStore.Data);

            // Rejected: the same snapshot again, a bad epoch, an out-of-range distance; then one from a
            // player who is not the master and a malformed body.
            Assert.False(Director.Receive(last!, 1));
            var next = JsonConvert.DeserializeObject<DroneSnapshot>(JsonConvert.SerializeObject(last))!;
            next.Sequence++; next.Time = PhotonNetwork.Time; next.Epoch = "epoch";
            Assert.False(Director.Receive(next, 1));
            next.Epoch = last!.Epoch; next.MaxDistance = 13f;
            Assert.False(Director.Receive(next, 1));
            next.MaxDistance = 5f;
            System.Console.SetOut(log);
            // The valid body sent as actor 3 must be ignored, and the malformed body from actor 1
            // must be logged; MaximumDistance staying 6 rather than 5 shows neither was applied.
            foreach (var (actor, payload) in new[] { (3, JsonConvert.SerializeObject(next)), (1, "{ not json") })
            {
                PhotonNetwork.SetLocalPlayer(actor);
                StateEvent.RaiseEvent(new object[] { "com.lorrato.repoutilitydrones", payload }, new RaiseEventOptions { TargetActors = new[] { 2 } }, SendOptions.SendReliable);
            }
            PhotonNetwork.SetLocalPlayer(2);
            Assert.Equal(2, PhotonNetwork.DispatchEvents());
            Assert.Equal(6f, Director.MaximumDistance);
            Assert.Contains("Rejected malformed drone snapshot.", log.ToString());

            // Two seconds after the last snapshot the remote state is gone. The two asks reach the master
            // (after a frame of its own, as one process shares the sequence counter), which answers each
            // with a fresh snapshot that the client takes.
            EngineLoop.RunFor(2.1f);
            Assert.True(drones.All(d => d.PairToken == 0) && Director.Links.Count == 0 && !DroneDirector.AnyGhostActive);
            EngineLoop.RunFor(1f);
            PhotonNetwork.SetLocalPlayer(1);
            EngineLoop.Frame();
            // Dispatching as actor 1 must deliver exactly the client's two requests.
            Assert.Equal(2, PhotonNetwork.DispatchEvents());
            PhotonNetwork.SetLocalPlayer(2);
            PhotonNetwork.EventReceived += Last;
            // The last of the two or three answers carries exactly the current PhotonNetwork.Time,
            // so it was built fresh for the request.
            Assert.InRange(PhotonNetwork.DispatchEvents(), 2, 3);
            Assert.Equal(PhotonNetwork.Time, last!.Time);
            Assert.True(DroneDirector.AnyGhostActive);
        }
        finally { System.Console.SetOut(console); PhotonNetwork.EventReceived -= Last; PhotonNetwork.LeaveRoom(); GameManager.instance.gameMode = 0; }
    }

    [Fact]
    public void SnapshotValidationRejectsTheFirstBadField()
    {
        // Good builds a snapshot valid at time 100: half a second old, one attached GhostValue
        // drone targeting player 9 with collider -1, pairs with a __next counter, a Link A entry
        // and a pendingB entry, and a link of length 3.2 between targets 3 and 4.
        const double now = 100;
        DroneSnapshot Good() => new()
        {
            Epoch = System.Guid.NewGuid().ToString("N"), Sequence = 1, Time = 99.5, MaxDistance = 6f, Noise = .08f,
            Drones = { new DroneState { Drone = 5, Kind = DroneKind.GhostValue, Attached = true, Powered = true, Target = 9,
                TargetType = DroneTargetType.Player, Collider = -1, Battery = 50f, State = 2 } },
            Pairs = new Dictionary<string, int> { ["__next"] = 3, ["Item Utility Link A/2"] = 1, ["pendingB/3"] = 1 },
            Links = { new LinkAnchorState { Token = 1, TargetA = 3, TargetB = 4, Length = 3.2f } }
        };
        Assert.True(DroneProtocol.Valid(Good(), now));
        // Each change alone must fail: times 3.1 s old and 1.5 s ahead, link length 6.5 against
        // MaxDistance 6, a second drone with id 5, malformed pair keys, and a link whose two
        // targets are the same.
        var breaks = new System.Action<DroneSnapshot>[]
        {
            s => s.Epoch = "not-a-guid", s => s.Time = 96.9, s => s.Time = 101.5, s => s.Anchor = 3f,
            s => s.Drones[0].Kind = DroneKind.LinkB, s => s.Drones[0].Collider = 0, s => s.Drones[0].Mode = 1,
            s => s.Drones[0].Token = 4, s => s.Drones.Add(new DroneState { Drone = 5 }), s => s.Drones[0].State = 0,
            s => s.Pairs["Item Utility Link A/x"] = 1, s => s.Pairs["pendingA/0"] = 1, s => s.Pairs["other"] = 1,
            s => s.Links[0].Length = 6.5f, s => s.Links[0].TargetB = 3
        };
        foreach (var change in breaks)
        {
            // A fresh Good snapshot per change keeps each case down to one bad field.
            var snapshot = Good(); change(snapshot);
            Assert.False(DroneProtocol.Valid(snapshot, now));
        }
    }
}
