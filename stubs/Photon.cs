// Stand-in for the host game's networking (Photon PUN), a game server that cannot run here. Every
// player lives in this one process: no connection, no serialization. An event is queued for each
// target actor, and Service() delivers the local player's queue (the example calls it each frame),
// so a player who takes the seat later gets what was sent to them. An RPC runs the named method on
// the view's GameObject at once: every player's copy of a character is that one object.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public Hashtable CustomProperties = new Hashtable();
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var p in propertiesToSet) CustomProperties[p.Key] = p.Value;
            return true;
        }
    }

    public class Room
    {
        public string Name;
        public Hashtable CustomProperties = new Hashtable();
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var p in propertiesToSet) CustomProperties[p.Key] = p.Value;
            return true;
        }
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        readonly Dictionary<int, Queue<EventData>> queues = new Dictionary<int, Queue<EventData>>();

        public event Action<EventData> EventReceived;

        internal Queue<EventData> QueueOf(int actor)
        {
            if (!queues.TryGetValue(actor, out var q)) queues[actor] = q = new Queue<EventData>();
            return q;
        }

        // hands the local player what was sent to it
        public void Service()
        {
            var q = QueueOf(Pun.PhotonNetwork.LocalPlayer.ActorNumber);
            while (q.Count > 0) EventReceived?.Invoke(q.Dequeue());
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom;
        public static Player LocalPlayer, MasterClient;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer == MasterClient;
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            foreach (int actor in raiseEventOptions.TargetActors)
                NetworkingClient.QueueOf(actor).Enqueue(new EventData { Code = eventCode, CustomData = eventContent });
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly List<PhotonView> views = new List<PhotonView>();
        public Player Owner;
        public int ViewID;

        void Awake() => views.Add(this);
        public static PhotonView Find(int viewID) => views.Find(v => v.ViewID == viewID);
        public void RPC(string methodName, RpcTarget target, params object[] parameters) => gameObject.SendMessage(methodName, parameters);
    }
}
