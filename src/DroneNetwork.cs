/*
 * Exchanges drone state between clients over two REPOLib networked events. A non-host client calls
 * RequestSnapshot to ask the master client for state. The host checks the request and has
 * DroneDirector broadcast. Broadcast sends the snapshot as JSON to every other player.
 * ReceiveState accepts only events from the master client, deserializes them and hands them to
 * DroneDirector.Receive. Initialize must run first, because both events stay null until then.
 */
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using REPOLib.Modules;

namespace Lorrato.RepoUtilityDrones {
    public static class DroneNetwork {
        static NetworkedEvent request;
        static NetworkedEvent state;

        /// <summary>
        /// Each event pairs a versioned name with its handler, so both must be created before any
        /// send or receive.
        /// </summary>
        public static void Initialize() {
            request = new NetworkedEvent("com.lorrato.repoutilitydrones.sync.v1", ReceiveRequest);
            state = new NetworkedEvent("com.lorrato.repoutilitydrones.state.v1", ReceiveState);
        }

        public static void RequestSnapshot() {
            if (NativeAccess.Multiplayer && !NativeAccess.Host) {
                request.RaiseEvent(new object[] { Plugin.Guid }, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
            }
        }

        static void ReceiveRequest(EventData evt) {
            // A request is dropped unless this peer is the host, the payload is exactly the
            // session tag, and the sender is still in the room.
            if (!NativeAccess.Host || !NativeAccess.Multiplayer || !(evt.CustomData is object[] data) || data.Length != 1 ||
                !(data[0] is string session) || session != Plugin.Guid || PhotonNetwork.CurrentRoom == null ||
                !PhotonNetwork.CurrentRoom.Players.ContainsKey(evt.Sender)) {
                return;
            }
            DroneDirector.Instance?.Broadcast();
        }

        public static void Broadcast(DroneSnapshot snapshot) {
            state.RaiseEvent(new object[] { Plugin.Guid, JsonConvert.SerializeObject(snapshot) }, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }

        static void ReceiveState(EventData evt) {
            // Events from anyone but the current master client are ignored, and the
            // 32768-character cap bounds how much JSON gets parsed.
            if (!NativeAccess.Multiplayer || NativeAccess.Host || PhotonNetwork.MasterClient == null ||
                evt.Sender != PhotonNetwork.MasterClient.ActorNumber || !(evt.CustomData is object[] data) || data.Length != 2 ||
                !(data[0] is string session) || session != Plugin.Guid || !(data[1] is string payload) ||
                payload.Length > 32768) {
                return;
            }
            // A malformed payload throws JsonException, which is logged and dropped, while a null
            // result is skipped silently.
            try {
                var snapshot = JsonConvert.DeserializeObject<DroneSnapshot>(payload);
                if (snapshot != null) DroneDirector.Instance?.Receive(snapshot, evt.Sender);
            } catch (JsonException) {
                Plugin.Log.LogWarning("Rejected malformed drone snapshot.");
            }
        }

        public static bool Valid(DroneSnapshot snapshot, double now) {
            return DroneProtocol.Valid(snapshot, now);
        }
    }
}
