// Stand-in for REPOLib (REPOLib.Modules): item registration, network prefabs and networked events. Not the real library.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("REPOLib");
        static readonly List<Item> all = new List<Item>();
        public static IReadOnlyList<Item> AllItems => all;

        /// <summary>Registers the item of these attributes and its prefab under "Items/" + prefab name; null when refused.</summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            var item = itemAttributes != null ? itemAttributes.item : null;
            if (item == null) { Log.LogError("RegisterItem needs ItemAttributes with an Item"); return null; }
            if (all.Exists(i => i != null && i.name == item.name)) { Log.LogError("an item named " + item.name + " is already registered"); return null; }
            var prefab = itemAttributes.gameObject;
            string path = "Items/" + prefab.name;
            if (!NetworkPrefabs.RegisterNetworkPrefab(path, prefab)) return null;
            all.Add(item);
            return PrefabRef.Create(path, prefab);
        }
    }

    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        /// <summary>False when the id is taken by another prefab.</summary>
        public static bool RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || prefab == null) return false;
            if (prefabs.TryGetValue(prefabId, out var old) && old != null && old != prefab) return false;
            prefabs[prefabId] = prefab;
            return true;
        }

        public static bool TryGetNetworkPrefab(string prefabId, out GameObject prefab)
        {
            prefab = null;
            return prefabId != null && prefabs.TryGetValue(prefabId, out prefab) && prefab != null;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
    }

    public class NetworkedEvent
    {
        static byte lastCode;
        public byte EventCode { get; }
        readonly Action<EventData> handler;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            if (lastCode == 199) throw new InvalidOperationException("No event code left for " + name);
            EventCode = ++lastCode; handler = eventAction;
            PhotonNetwork.EventReceived += Receive;
        }

        void Receive(EventData data) { if (data.Code == EventCode) handler?.Invoke(data); }

        /// <summary>Offline, raising does nothing.</summary>
        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendOptions);
        }
    }
}
