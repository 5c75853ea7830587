// Stand-in for Photon PUN and Realtime (not Photon's code): PhotonNetwork, PhotonView, rooms, events, remote peers, in one process.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    // The local client (actor 1, first in its room and so its master). Offline until SetRoom.
    public static class PhotonNetwork
    {
        const int LocalActorNumber = 1;
        static readonly List<RemotePeer> _peers = new List<RemotePeer>();

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => true;

        // The local client's receive hook (REPOLib's NetworkedEvent listens here).
        public static event Action<EventData> EventReceived;

        // Host side: SetRoom(n >= 1) joins a room of n players (1 = alone); SetRoom(0) goes offline.
        public static void SetRoom(int playerCount) { CurrentRoom = playerCount >= 1 ? new Room { PlayerCount = playerCount } : null; }
        public static void AddPeer(RemotePeer peer) { _peers.Add(peer); }
        public static void Reset() { CurrentRoom = null; _peers.Clear(); EventReceived = null; }

        // Sends content through the wire form to the others (the peers). False when not in a room.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            byte[] wire = Protocol.Serialize(eventContent);
            foreach (var p in _peers.ToArray()) p.Deliver(Wrap(eventCode, wire, LocalActorNumber));
            return true;
        }

        internal static void Receive(byte code, byte[] wire, int sender) { if (InRoom) EventReceived?.Invoke(Wrap(code, wire, sender)); }

        internal static EventData Wrap(byte code, byte[] wire, int sender)
        {
            var e = new EventData { Code = code };
            e.Parameters[245] = Protocol.Deserialize(wire);
            e.Parameters[254] = sender;
            return e;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        static int _lastId = 1000;
        public int ViewID;

        void Awake() { if (ViewID == 0) ViewID = ++_lastId; }
    }
}

namespace Photon.Realtime
{
    public class RaiseEventOptions { }

    public class Room { public int PlayerCount; }

    // Another player in the room, in this process: Received gets what is sent to it; RaiseEvent sends
    // to the local client as this player.
    public class RemotePeer
    {
        public int ActorNumber { get; }
        public event Action<EventData> Received;

        public RemotePeer(int actorNumber) { ActorNumber = actorNumber; }

        internal void Deliver(EventData e) { Received?.Invoke(e); }

        public void RaiseEvent(byte eventCode, object content)
        {
            Photon.Pun.PhotonNetwork.Receive(eventCode, Protocol.Serialize(content), ActorNumber);
        }
    }
}

namespace ExitGames.Client.Photon
{
    // A received event: the content is parameter 245, the sender's actor number parameter 254.
    public class EventData
    {
        public byte Code;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public object CustomData => Parameters.TryGetValue(245, out var v) ? v : null;
        public int Sender => Parameters.TryGetValue(254, out var v) && v is int i ? i : -1;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable;
    }
}
