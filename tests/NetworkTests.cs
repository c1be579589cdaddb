using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Lorrato.RepoUtilityDrones;
using Newtonsoft.Json;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    static readonly NetworkedEvent StateEvent = (NetworkedEvent)typeof(DroneNetwork).GetField("state", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    static string? answer;
    static void Answer(EventData data) => answer = ((object[])data.CustomData)[1] as string;

    [Fact] // J13
    public void HostSnapshotReachesTheClientIsRequestedExpiresAndRejectsMalformed()
    {
        Host.Level();
        try
        {
            GameManager.instance.gameMode = 1; PhotonNetwork.CreateRoom(2);
            var valuable = GameHost.SpawnValuable(new Vector3(0f, 1f, 0f), 100f).GetComponent<PhysGrabObject>();
            Host.Attached(DroneKind.Silencer, valuable);
            PhotonNetwork.SetLocalPlayer(2);
            PairStore.Data!["pendingB/77"] = 1;
            Assert.True(PhotonNetwork.DispatchEvents() > 0);
            Assert.True(DroneDirector.AnySilencerActive);
            Assert.True(DroneDirector.Instance!.HasEffect(valuable, DroneKind.Silencer));
            Assert.False(PairStore.Data!.ContainsKey("pendingB/77"));
            EngineLoop.RunFor(2.2f);
            Assert.False(DroneDirector.AnySilencerActive);

            PhotonNetwork.SetLocalPlayer(1);
            var invalid = new DroneSnapshot { Epoch = System.Guid.NewGuid().ToString("N"), Sequence = 1, Time = PhotonNetwork.Time, MaxDistance = 6f, Noise = 5f,
                Scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name };
            foreach (var payload in new[] { "{ not json", JsonConvert.SerializeObject(invalid) })
                StateEvent.RaiseEvent(new object[] { "com.lorrato.repoutilitydrones", payload }, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
            PhotonNetwork.SetLocalPlayer(2);
            Assert.Equal(2, PhotonNetwork.DispatchEvents());
            Assert.False(DroneDirector.AnySilencerActive);

            // The client asked the master, whose answer is a valid snapshot of the attached silencer
            // (this one process plays both sides, so the answer is read rather than applied again).
            PhotonNetwork.SetLocalPlayer(1);
            Assert.True(PhotonNetwork.DispatchEvents() >= 1);
            PhotonNetwork.SetLocalPlayer(2);
            PhotonNetwork.EventReceived += Answer;
            Assert.Equal(1, PhotonNetwork.DispatchEvents());
            var reply = JsonConvert.DeserializeObject<DroneSnapshot>(answer!)!;
            Assert.True(DroneProtocol.Valid(reply, PhotonNetwork.Time));
            Assert.Contains(reply.Drones, d => d.Kind == DroneKind.Silencer && d.Attached && d.Target == NativeAccess.Id(valuable));
        }
        finally { PhotonNetwork.EventReceived -= Answer; PhotonNetwork.LeaveRoom(); GameManager.instance.gameMode = 0; }
    }

    [Fact]
    public void SnapshotValidationRejectsTheFirstBadField()
    {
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
            var snapshot = Good(); change(snapshot);
            Assert.False(DroneProtocol.Valid(snapshot, now));
        }
    }
}
