/*
 * Syncs drone state over two REPOLib networked events. A client asks the master client for a
 * snapshot, and the host sends its DroneSnapshot as JSON to everyone else. Each handler checks the
 * feature tag, sender and payload shape before acting. A received snapshot is then passed to the
 * director, which decides whether to accept it by scene, time and sequence.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using REPOLib.Modules;

namespace Lorrato.RepoUtilityDrones;

/// <summary>All native references are sent as IDs. Nothing here serializes a Unity object.</summary>
public static class DroneNetwork
{
    /// <summary>
    /// Sent as the first payload element and compared on receipt, so unrelated payloads on these
    /// events are ignored.
    /// </summary>
    private const string Feature = "com.lorrato.repoutilitydrones";
    private static NetworkedEvent request, state;

    /// <summary>
    /// Must run before RequestSnapshot or Broadcast, which use these fields.
    /// </summary>
    public static void Initialize()
    {
        request = new NetworkedEvent("com.lorrato.repoutilitydrones.sync.v1", ReceiveRequest);
        state = new NetworkedEvent("com.lorrato.repoutilitydrones.state.v1", ReceiveState);
    }

    public static void RequestSnapshot()
    {
        if (NativeAccess.Multiplayer && !NativeAccess.Host)
            request.RaiseEvent(new object[] { Feature }, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
    }

    private static void ReceiveRequest(EventData evt)
    {
        // Only a multiplayer host answers, and only for a sender currently in the room.
        if (!NativeAccess.Host || !NativeAccess.Multiplayer ||
            evt.CustomData is not object[] data || data.Length != 1 ||
            data[0] is not string feature || feature != Feature ||
            PhotonNetwork.CurrentRoom?.Players.ContainsKey(evt.Sender) != true) return;
        DroneDirector.Instance?.Broadcast();
    }

    public static void Broadcast(DroneSnapshot snapshot)
    {
        // RaiseOthers means the host never receives its own snapshot.
        state.RaiseEvent(new object[] { Feature, JsonConvert.SerializeObject(snapshot) },
            NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
    }

    private static void ReceiveState(EventData evt)
    {
        // Accepted only by non-host clients, only from the current master client, and only up to
        // 32768 characters of JSON.
        if (!NativeAccess.Multiplayer || NativeAccess.Host || PhotonNetwork.MasterClient is null ||
            evt.Sender != PhotonNetwork.MasterClient.ActorNumber ||
            evt.CustomData is not object[] data || data.Length != 2 ||
            data[0] is not string feature || feature != Feature ||
            data[1] is not string json || json.Length > 32768) return;
        try
        {
            // A null deserialization result is ignored.
            if (JsonConvert.DeserializeObject<DroneSnapshot>(json) is { } snapshot)
                DroneDirector.Instance?.Receive(snapshot, evt.Sender);
        }
        catch (JsonException)
        {
            Plugin.Log.LogWarning("Rejected malformed drone snapshot.");
        }
    }

    public static bool Valid(DroneSnapshot s, double now)
    { return DroneProtocol.Valid(s, now); }
}

/// <summary>
/// Plain fields with non-null defaults, so snapshots round-trip through JSON.
/// </summary>
public sealed class DroneSnapshot
{
    public int Sequence;
    public double Time;
    public string Epoch = "";
    public string Scene = "";
    public float MaxDistance;
    public float Noise;
    public List<DroneState> Drones = [];
    public Dictionary<string, int> Pairs = [];
    public List<LinkAnchorState> Links = [];
}

/// <summary>Cable geometry between the two linked targets.</summary>
public sealed class LinkAnchorState
{
    public int Token, TargetA, TargetB;
    public float Ax, Ay, Az, Bx, By, Bz, Length;
}

public sealed class DroneState
{
    public int Drone, Target, Token, State;
    public DroneKind Kind;
    public bool Attached, Powered;
    public DroneTargetType TargetType;
    public float X, Y, Z, Battery;
    /// <summary>
    /// -1 marks no collider, matching what Broadcast sends for unattached or player targets.
    /// </summary>
    public int Collider = -1;
}
