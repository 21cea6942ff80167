// Stand-in for Photon PUN and Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon):
// no network. Every LoadBalancingClient lives in this process; StubRoom lets clients join one
// room, RaiseEvent delivers to the target clients' EventReceived, and the room callbacks go to
// the MonoBehaviourPunCallbacks of the client they were enabled under. PhotonNetwork answers for
// the current client, which is switched while a client's code runs.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; } = string.Empty;
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient?.ActorNumber == ActorNumber;
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors { get; set; }
    }

    public class LoadBalancingClient
    {
        /// <summary>
        /// Actor numbers come from one counter for the whole process and are fixed when the client
        /// is built, so every client has its own number before any room; in Photon the room assigns
        /// the actor number on join.
        /// </summary>
        private static int _nextActor = 1;
        public Player LocalPlayer { get; } = new Player(_nextActor++);
        public event Action<EventData> EventReceived;
        internal StubRoom Room;
        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }

    /// <summary>The stand-in's room: its clients, their master, and the callbacks they get.</summary>
    public sealed class StubRoom
    {
        internal readonly List<LoadBalancingClient> Clients = new List<LoadBalancingClient>();
        public Player MasterClient { get; private set; }

        public void Join(LoadBalancingClient client)
        {
            client.Room = this;
            Clients.Add(client);
            if (MasterClient == null) MasterClient = client.LocalPlayer;
            Callbacks(client, c => c.OnJoinedRoom());
        }

        public void Leave(LoadBalancingClient client)
        {
            Clients.Remove(client);
            client.Room = null;
            if (MasterClient == client.LocalPlayer) SetMaster(Clients.FirstOrDefault()?.LocalPlayer);
            Callbacks(client, c => c.OnLeftRoom());
            foreach (LoadBalancingClient other in Clients.ToArray()) Callbacks(other, c => c.OnPlayerLeftRoom(client.LocalPlayer));
        }

        public void SetMaster(Player player)
        {
            MasterClient = player;
            if (player == null) return;
            foreach (LoadBalancingClient other in Clients.ToArray()) Callbacks(other, c => c.OnMasterClientSwitched(player));
        }

        private static void Callbacks(LoadBalancingClient client, Action<Pun.MonoBehaviourPunCallbacks> call)
        {
            foreach (Pun.MonoBehaviourPunCallbacks target in Pun.MonoBehaviourPunCallbacks.Targets.Where(t => t.Client == client).ToArray())
                Pun.PhotonNetwork.RunAs(client, () => call(target));
        }
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; set; } = new LoadBalancingClient();
        public static bool InRoom => NetworkingClient?.Room != null;
        public static Player MasterClient => NetworkingClient?.Room?.MasterClient;
        public static Player LocalPlayer => NetworkingClient?.LocalPlayer;
        public static bool IsMasterClient => OfflineMode || (InRoom && MasterClient == LocalPlayer);
        public static bool OfflineMode { get; set; }

        public static void RunAs(LoadBalancingClient client, Action action)
        {
            LoadBalancingClient previous = NetworkingClient;
            NetworkingClient = client;
            try { action(); }
            finally { NetworkingClient = previous; }
        }

        /// <summary>Delivers at once to the listed actors in the room, or to all others.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            // The events are delivered synchronously, inside this call, with each target's client
            // made current. Photon queues them and delivers them later.
            if (!InRoom) return false;
            LoadBalancingClient sender = NetworkingClient;
            var data = new EventData { Code = eventCode, CustomData = eventContent, Sender = sender.LocalPlayer.ActorNumber };
            foreach (LoadBalancingClient target in sender.Room.Clients.ToArray())
            {
                bool listed = options?.TargetActors != null
                    ? options.TargetActors.Contains(target.LocalPlayer.ActorNumber)
                    : target != sender;
                if (listed) RunAs(target, () => target.Deliver(data));
            }
            return true;
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        internal static readonly List<MonoBehaviourPunCallbacks> Targets = new List<MonoBehaviourPunCallbacks>();
        internal LoadBalancingClient Client;

        public virtual void OnEnable()
        {
            Client = PhotonNetwork.NetworkingClient;
            Targets.Add(this);
        }

        public virtual void OnDisable() => Targets.Remove(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }

        /// <summary>
        /// Unity messages run with PhotonNetwork switched to the client that enabled this
        /// component. Real PUN has a single process-wide NetworkingClient.
        /// </summary>
        internal override void RunMessage(Action message) => PhotonNetwork.RunAs(Client ?? PhotonNetwork.NetworkingClient, message);
    }
}
