// Stand-in for the network library Photon (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon).
// Not a network: this process is one client; the caller plays the server and the other players
// with JoinRoom, LeaveRoom, ReceiveEvent and PlayerLeft, and reads what was sent in SentEvents.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; }
    }

    public class FriendInfo { }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// A null value removes its key. Every registered IInRoomCallbacks target, the sender's
        /// own included, then gets the changes, as the server echoes them to all.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            var changes = new Hashtable();
            foreach (KeyValuePair<object, object> kv in propertiesToSet)
            {
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
                changes[kv.Key] = kv.Value;
            }
            foreach (IInRoomCallbacks target in Pun.PhotonNetwork.Targets<IInRoomCallbacks>())
                target.OnRoomPropertiesUpdate(changes);
            return true;
        }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public enum OwnershipOption { Fixed, Takeover, Request }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; }
        public OwnershipOption OwnershipTransfer { get; set; }

        /// <summary>Owned by the local actor; out of a room every view is the local one's.</summary>
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public void RequestOwnership() => OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;

        /// <summary>The live view with this ID, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            foreach (PhotonView view in FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (view.ViewID == viewID) return view;
            return null;
        }
    }

    /// <summary>One event the local client sent, with whom it was for.</summary>
    public class SentEvent
    {
        public byte Code;
        public Hashtable Content;
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> _targets = new List<object>();

        public static bool InRoom => CurrentRoom != null;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(-1);
        public static bool IsMasterClient { get; private set; }

        /// <summary>Every event raised while in a room, oldest first.</summary>
        public static List<SentEvent> SentEvents { get; } = new List<SentEvent>();

        public static void AddCallbackTarget(object target)
        {
            if (!_targets.Contains(target)) _targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => _targets.Remove(target);

        /// <summary>
        /// Kept in SentEvents, and handed to the local targets when the local actor is a receiver:
        /// TargetActors holding it, or else All, or MasterClient while it is the master.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            SentEvents.Add(new SentEvent
            {
                Code = eventCode,
                Content = eventContent as Hashtable,
                Receivers = raiseEventOptions.Receivers,
                TargetActors = raiseEventOptions.TargetActors
            });
            bool toLocal = raiseEventOptions.TargetActors != null
                ? Array.IndexOf(raiseEventOptions.TargetActors, LocalPlayer.ActorNumber) >= 0
                : raiseEventOptions.Receivers == ReceiverGroup.All ||
                  (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toLocal) ReceiveEvent(LocalPlayer.ActorNumber, eventCode, eventContent);
            return true;
        }

        // ----- Host side: the server and the other players, played by the caller -----

        /// <summary>The local client joins a room that may already hold properties.</summary>
        public static void JoinRoom(int localActorNumber, bool isMasterClient, Hashtable roomProperties = null)
        {
            CurrentRoom = new Room();
            if (roomProperties != null)
                foreach (KeyValuePair<object, object> kv in roomProperties) CurrentRoom.CustomProperties[kv.Key] = kv.Value;
            LocalPlayer = new Player(localActorNumber);
            IsMasterClient = isMasterClient;
            foreach (IMatchmakingCallbacks target in Targets<IMatchmakingCallbacks>()) target.OnJoinedRoom();
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            IsMasterClient = false;
            LocalPlayer = new Player(-1);
            foreach (IMatchmakingCallbacks target in Targets<IMatchmakingCallbacks>()) target.OnLeftRoom();
        }

        /// <summary>An event from another actor (or from the local one) reaches the local targets.</summary>
        public static void ReceiveEvent(int senderActorNumber, byte eventCode, object eventContent)
        {
            var data = new EventData { Code = eventCode, CustomData = eventContent, Sender = senderActorNumber };
            foreach (IOnEventCallback target in Targets<IOnEventCallback>()) target.OnEvent(data);
        }

        public static void PlayerLeft(int actorNumber)
        {
            foreach (IInRoomCallbacks target in Targets<IInRoomCallbacks>()) target.OnPlayerLeftRoom(new Player(actorNumber));
        }

        /// <summary>Offline again, with nothing registered and nothing sent.</summary>
        public static void Reset()
        {
            CurrentRoom = null;
            IsMasterClient = false;
            LocalPlayer = new Player(-1);
            SentEvents.Clear();
            _targets.Clear();
        }

        internal static List<T> Targets<T>()
        {
            var found = new List<T>();
            foreach (object target in _targets.ToArray())
                if (target is T t) found.Add(t);
            return found;
        }
    }
}
