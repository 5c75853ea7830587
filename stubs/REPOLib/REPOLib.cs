// Stand-in for the REPOLib modding library (not REPOLib's code): networked events over the Photon stand-in, registered items.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace REPOLib.Modules
{
    // A named Photon event with a code of its own (1, 2, ... in creation order); calls its action when that code arrives.
    public class NetworkedEvent
    {
        static readonly List<NetworkedEvent> _all = new List<NetworkedEvent>();
        public static IReadOnlyList<NetworkedEvent> All => _all;

        public string Name { get; }
        public byte EventByteCode { get; }
        readonly Action<EventData> _action;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            _action = eventAction;
            EventByteCode = (byte)(_all.Count + 1);
            _all.Add(this);
            PhotonNetwork.EventReceived += OnEvent;
        }

        void OnEvent(EventData e) { if (e.Code == EventByteCode) _action?.Invoke(e); }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            PhotonNetwork.RaiseEvent(EventByteCode, eventContent, raiseEventOptions, sendOptions);
        }

        public static NetworkedEvent Find(string name) => _all.Find(e => e.Name == name);

        // Host side, for tests: forgets every event.
        public static void Reset()
        {
            foreach (var e in _all) PhotonNetwork.EventReceived -= e.OnEvent;
            _all.Clear();
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions();
    }

    // Items that installed content bundles registered.
    public static class Items
    {
        static readonly List<Item> _registered = new List<Item>();
        public static IReadOnlyList<Item> RegisteredItems => _registered;

        // Host side: what a content bundle does; the item also goes into the run's item dictionary.
        public static void RegisterItem(Item item)
        {
            if (!_registered.Contains(item)) _registered.Add(item);
            if (StatsManager.instance != null) StatsManager.instance.itemDictionary[item.name] = item;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) =>
            item != null && item.prefab != null ? Object.Instantiate(item.prefab, position, rotation) : null;

        // Host side, for tests: forgets every item.
        public static void Reset() { _registered.Clear(); }
    }
}
