using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Velvinex.Plugin.Network
{
    /// <summary>
    /// Registers for Photon's room callbacks only while the mod is active. A callback target
    /// leaking past a config disable would keep reacting to a room nobody is driving.
    /// </summary>
    public abstract class PhotonRoomCallbacks : IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// If the mod is enabled while already in a room, OnJoinedRoom is replayed so subclasses
        /// build their state from the current snapshot, as on a fresh join.
        /// </summary>
        public virtual void Enable()
        {
            PhotonNetwork.AddCallbackTarget(this);

            if (PhotonNetwork.InRoom)
            {
                OnJoinedRoom();
            }
        }

        /// <summary>
        /// No OnLeftRoom is replayed here, so room state built by subclasses is kept as it is.
        /// </summary>
        public virtual void Disable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnJoinedRoom() { }

        public virtual void OnLeftRoom() { }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }

        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }

        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }

        public virtual void OnMasterClientSwitched(Player newMasterClient) { }

        /// <summary>
        /// Matchmaking callbacks that no subclass uses stay non-virtual no-ops.
        /// </summary>
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }

        public void OnCreatedRoom() { }

        public void OnCreateRoomFailed(short returnCode, string message) { }

        public void OnJoinRoomFailed(short returnCode, string message) { }

        public void OnJoinRandomFailed(short returnCode, string message) { }
    }
}
