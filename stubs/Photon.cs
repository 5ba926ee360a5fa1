// Stand-in for Photon PUN networking (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon). One local
// client; the host (example or test) plays the server and the other players: it adds and removes
// players, changes the master, delivers their events here and reads what this client sent to others.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws KeyNotFoundException here, as Dictionary does, while Photon's
    /// Hashtable indexer returns null.
    /// </summary>
    public sealed class Hashtable : Dictionary<object, object> { }

    public sealed class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
    }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    internal static class Properties
    {
        internal static void Merge(Hashtable into, Hashtable changes)
        {
            foreach (KeyValuePair<object, object> kv in changes)
            {
                if (kv.Value == null) into.Remove(kv.Key);
                else into[kv.Key] = kv.Value;
            }
        }
    }

    public sealed class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        /// <summary>
        /// No OnPlayerPropertiesUpdate callback fires in this stub, unlike Photon, which reports
        /// player property changes to its callback targets.
        /// </summary>
        public bool SetCustomProperties(Hashtable changes) { Properties.Merge(CustomProperties, changes); return true; }
    }

    public sealed class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        /// <summary>
        /// No OnRoomPropertiesUpdate callback fires in this stub, unlike Photon.
        /// </summary>
        public bool SetCustomProperties(Hashtable changes) { Properties.Merge(CustomProperties, changes); return true; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    // An event that this client sent to other actors, as the network carries it.
    public sealed class SentEvent
    {
        public object Data;
        public ReceiverGroup Receivers;
        public int[] Targets;
        public override string ToString() => "to " + (Targets != null ? "actor " + string.Join(",", Targets) : Receivers.ToString()) + ": " + Data;
    }

    public sealed class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        public int ViewID { get; internal set; }
        public object[] InstantiationData { get; internal set; }
        public int OwnerActorNr { get; set; }
        public bool IsMine => OwnerActorNr == (PhotonNetwork.LocalPlayer?.ActorNumber ?? 0) || OwnerActorNr == 0 && PhotonNetwork.IsMasterClient;
        public static PhotonView Find(int viewId) => views.TryGetValue(viewId, out PhotonView v) && v ? v : null;

        /// <summary>
        /// The RPC runs only on this client's components and nothing reaches Sent; in PUN,
        /// RpcTarget.All also sends the call to every other player in the room.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && m.GetCustomAttribute<PunRPC>() != null) m.Invoke(b, parameters);
            }
        }

        internal override void Remove() { base.Remove(); if (views.TryGetValue(ViewID, out PhotonView v) && ReferenceEquals(v, this)) views.Remove(ViewID); }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public static class PhotonNetwork
    {
        static readonly List<object> targets = new List<object>();
        static readonly List<Player> players = new List<Player>();
        static int lastViewId;
        // Prefabs the game registered for network instantiation, by name.
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        public static readonly List<SentEvent> Sent = new List<SentEvent>();
        public static Action<SentEvent> OnSent { get; set; }

        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new Player(1, "");
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        /// <summary>
        /// Players come back in join order in this stub; PUN's PlayerList is sorted by actor
        /// number.
        /// </summary>
        public static Player[] PlayerList => players.ToArray();

        public static void Reset()
        {
            targets.Clear();
            players.Clear();
            Prefabs.Clear();
            Sent.Clear();
            PhotonView.views.Clear();
            OnSent = null;
            CurrentRoom = null;
            MasterClient = null;
            OfflineMode = false;
            lastViewId = 0;
        }

        // Host side: this client joins a room as the given actor; the first one in is the master.
        public static void JoinRoom(string nickName, int actorNumber = 1)
        {
            CurrentRoom = new Room();
            LocalPlayer = new Player(actorNumber, nickName);
            players.Clear();
            players.Add(LocalPlayer);
            MasterClient = LocalPlayer;
        }

        // Leaving destroys the room's objects here, as Photon does.
        public static void LeaveRoom()
        {
            foreach (PhotonView v in PhotonView.views.Values.Where(v => v.OwnerActorNr == 0).ToArray()) UnityEngine.Object.Destroy(v.gameObject);
            CurrentRoom = null;
            players.Clear();
            MasterClient = null;
        }

        public static Player AddPlayer(int actorNumber, string nickName)
        {
            var p = new Player(actorNumber, nickName);
            players.Add(p);
            return p;
        }

        public static void SetMaster(Player p) { MasterClient = p; }

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        // Host side: an event from another actor reaches this client.
        public static void Deliver(byte code, object data, int sender)
        {
            var e = new EventData { Code = code, CustomData = data, Sender = sender };
            foreach (IOnEventCallback t in targets.OfType<IOnEventCallback>().ToArray()) t.OnEvent(e);
        }

        public static bool RaiseEvent(byte code, object data, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int self = LocalPlayer.ActorNumber;
            IEnumerable<int> to = options.TargetActors ?? (options.Receivers == ReceiverGroup.MasterClient ? new[] { MasterClient.ActorNumber }
                : players.Select(p => p.ActorNumber).Where(a => a != self));
            int[] actors = to.ToArray();
            if (actors.Any(a => a != self))
            {
                var sent = new SentEvent { Data = data, Receivers = options.Receivers, Targets = options.TargetActors };
                Sent.Add(sent);
                OnSent?.Invoke(sent);
            }
            if (actors.Contains(self)) Deliver(code, data, self);
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) return null;
            return Spawn(prefabName, position, rotation, ++lastViewId, data);
        }

        // Host side: the room object that the master instantiated, created on this client.
        public static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int viewId, object[] data)
        {
            GameObject go = UnityEngine.Object.Instantiate(Prefabs[prefabName], position, rotation);
            PhotonView view = go.GetComponent<PhotonView>();
            view.ViewID = viewId;
            view.InstantiationData = data;
            view.OwnerActorNr = 0;
            PhotonView.views[viewId] = view;
            return go;
        }

        /// <summary>
        /// Any client destroys any object here; PUN lets only the owner or, for room objects, the
        /// master client destroy it across the network, and logs an error otherwise.
        /// </summary>
        public static void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    }
}
