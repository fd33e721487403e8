// Stand-in for Photon: the Photon.Realtime room, players, event options and callback interfaces.
using DictionaryEntry = System.Collections.DictionaryEntry;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    /// <summary>
    /// Only Others exists here. Photon also has All and MasterClient.
    /// </summary>
    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    /// <summary>
    /// Empty here. Photon's FriendInfo carries the friend's user id, online state and room.
    /// </summary>
    public class FriendInfo
    {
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

    public class Player
    {
        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        /// <summary>Still listed in the room, but away.</summary>
        public bool IsInactive { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// The change is applied locally at once and always reports true. In Photon it goes through
        /// the server, and the update callback follows when the server sends it back.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Hashtable changed = CustomProperties.Merge(propertiesToSet);
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.GetPlayer(ActorNumber) == this)
            {
                PhotonNetwork.Raise<IInRoomCallbacks>(target => target.OnPlayerPropertiesUpdate(this, changed));
            }

            return true;
        }
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        /// <summary>While true, the sender of a property change gets OnRoomPropertiesUpdate too.</summary>
        public bool BroadcastPropertiesChangeToAll { get; set; } = true;
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

        /// <summary>
        /// Applied only when every expected value still matches; a null value deletes its key.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            return SetAs(PhotonNetwork.LocalPlayer.ActorNumber, propertiesToSet, expectedProperties);
        }

        internal bool SetAs(int actor, Hashtable propertiesToSet, Hashtable expectedProperties)
        {
            if (expectedProperties != null)
            {
                foreach (DictionaryEntry entry in expectedProperties)
                {
                    if (!Equals(CustomProperties[entry.Key], entry.Value))
                    {
                        return false;
                    }
                }
            }

            Hashtable changed = CustomProperties.Merge(propertiesToSet);
            if (PhotonNetwork.CurrentRoom == this && (actor != PhotonNetwork.LocalPlayer.ActorNumber || BroadcastPropertiesChangeToAll))
            {
                PhotonNetwork.Raise<IInRoomCallbacks>(target => target.OnRoomPropertiesUpdate(changed));
            }

            return true;
        }
    }
}
