// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): an in-process room with roles and queued events, no server. Not the real networking library.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        readonly Room room;
        internal Player(Room room, int actorNumber) { this.room = room; ActorNumber = actorNumber; }
        public int ActorNumber { get; }
        public bool IsMasterClient => room.MasterClientId == ActorNumber;
        public override string ToString() => "#" + ActorNumber;
    }

    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // The server clock runs ahead of this process's clock by a fixed amount.
        const double ServerClockOffset = 3600.0;
        static int localActor;
        static readonly List<(EventData Data, int Receiver)> queue = new List<(EventData, int)>();

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer => CurrentRoom != null && CurrentRoom.Players.TryGetValue(localActor, out var p) ? p : null;
        public static Player MasterClient => CurrentRoom != null && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out var p) ? p : null;
        public static bool IsMasterClient => LocalPlayer?.IsMasterClient ?? false;
        public static int ServerTimestamp => (int)(long)((UnityEngine.Time.unscaledTime + ServerClockOffset) * 1000.0);
        public static double Time => (uint)ServerTimestamp / 1000.0;

        /// <summary>Receives every event delivered to the local actor (REPOLib's networked events listen here).</summary>
        public static event Action<EventData> EventReceived;

        /// <summary>Host-side: a room of actors 1..playerCount, actor 1 the master client and the local player.</summary>
        public static Room CreateRoom(int playerCount)
        {
            if (playerCount < 1) throw new ArgumentOutOfRangeException(nameof(playerCount));
            var room = new Room { MasterClientId = 1 };
            for (int a = 1; a <= playerCount; a++) room.Players.Add(a, new Player(room, a));
            CurrentRoom = room; localActor = 1; queue.Clear();
            return room;
        }

        /// <summary>Host-side: switches whose point of view this process plays.</summary>
        public static void SetLocalPlayer(int actor)
        {
            if (CurrentRoom == null || !CurrentRoom.Players.ContainsKey(actor)) throw new ArgumentException("No actor " + actor + " in the room");
            localActor = actor;
        }

        /// <summary>Host-side: back to offline; undelivered events are dropped.</summary>
        public static void LeaveRoom() { CurrentRoom = null; localActor = 0; queue.Clear(); }

        /// <summary>Queues an event from the local actor to its receivers; false when not in a room.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (CurrentRoom == null) return false;
            var options = raiseEventOptions ?? new RaiseEventOptions();
            IEnumerable<int> receivers = options.TargetActors != null ? options.TargetActors.Where(CurrentRoom.Players.ContainsKey)
                : options.Receivers == ReceiverGroup.MasterClient ? new[] { CurrentRoom.MasterClientId }
                : CurrentRoom.Players.Keys.Where(a => options.Receivers == ReceiverGroup.All || a != localActor);
            foreach (int r in receivers.Distinct().ToList())
                queue.Add((new EventData { Code = eventCode, CustomData = eventContent, Sender = localActor }, r));
            return true;
        }

        /// <summary>Host-side: delivers the queued events addressed to the current local actor; returns how many.</summary>
        public static int DispatchEvents()
        {
            var mine = queue.Where(q => q.Receiver == localActor).ToList();
            queue.RemoveAll(q => q.Receiver == localActor);
            foreach (var q in mine) EventReceived?.Invoke(q.Data);
            return mine.Count;
        }
    }

    public struct PhotonMessageInfo
    {
        readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; timeInt = timestamp; photonView = view; }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        static int lastId;
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        int ownerActor;

        public int ViewID { get; set; }
        /// <summary>The owning player; a view without an owner belongs to the master client. Null when not in a room.</summary>
        public Player Owner => PhotonNetwork.CurrentRoom == null ? null
            : PhotonNetwork.CurrentRoom.Players.TryGetValue(ownerActor != 0 ? ownerActor : PhotonNetwork.CurrentRoom.MasterClientId, out var p) ? p : null;
        public bool IsMine => PhotonNetwork.CurrentRoom == null || Owner != null && Owner == PhotonNetwork.LocalPlayer;

        public void TransferOwnership(int newOwnerId) => ownerActor = newOwnerId;

        void Awake()
        {
            // Copies of an awake view, and views never given an id, get a fresh one.
            if (ViewID == 0 || views.TryGetValue(ViewID, out var other) && other != null && other != this) ViewID = ++lastId;
            else lastId = Math.Max(lastId, ViewID);
            views[ViewID] = this;
        }

        void OnDestroy() { if (views.TryGetValue(ViewID, out var v) && ReferenceEquals(v, this)) views.Remove(ViewID); }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v != null ? v : null;
    }
}
