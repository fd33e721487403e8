/*
 * Keeps the board of climbing anchors in step with a Photon room by storing each player's
 * placement under its own custom room property key. The local player's anchor goes onto the board
 * directly and is published through Write. Remote keys come in through Read, which skips the local
 * key so the room never overwrites what this client set. Joining, leaving, a player departing and
 * a scene load each reset part of the board, and a null payload is how a key is taken down.
 */
using Photon.Pun;
using Photon.Realtime;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using UnityEngine.SceneManagement;
using Velvinex.Plugin.Links;
using System.Collections;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Velvinex.Plugin.Network
{
    public sealed class AnchorSync : PhotonRoomCallbacks
    {
        private readonly AnchorBoard _board;

        private readonly AnchorPayloadCodec _codec = new AnchorPayloadCodec();

        public AnchorSync(AnchorBoard board)
        {
            _board = board;
        }

        /// <summary>
        /// Subscribes before base.Enable, because that call may run OnJoinedRoom at once when the
        /// client is already in a room.
        /// </summary>
        public override void Enable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            base.Enable();
        }

        public override void Disable()
        {
            base.Disable();
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Publishes the anchor the local climber set. Replaces any placement of theirs
        /// already on the board, local or remote.
        /// </summary>
        public void Place(AnchorPlacement placement)
        {
            int own = PhotonNetwork.LocalPlayer.ActorNumber;
            _board.Set(own, placement);
            Write(own, _codec.Encode(placement));
        }

        /// <summary>Takes the local climber's anchor back down, for every room mate.</summary>
        public void RemoveOwn()
        {
            int own = PhotonNetwork.LocalPlayer.ActorNumber;
            _board.Remove(own);
            Write(own, null);
        }

        public override void OnJoinedRoom()
        {
            // Drops any anchor published under the local actor number before the snapshot is read,
            // so every join starts with no local anchor in the room.
            _board.Clear();
            Write(PhotonNetwork.LocalPlayer.ActorNumber, null);
            Read(PhotonNetwork.CurrentRoom.CustomProperties);
        }

        public override void OnLeftRoom()
        {
            _board.Clear();
        }

        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            Read(propertiesThatChanged);
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            _board.Remove(otherPlayer.ActorNumber);

            // Nobody else is guaranteed to clear a key that no longer means anything, so
            // the room master does.
            if (PhotonNetwork.IsMasterClient)
            {
                Write(otherPlayer.ActorNumber, null);
            }
        }

        private void Read(Hashtable properties)
        {
            int own = PhotonNetwork.LocalPlayer.ActorNumber;

            foreach (DictionaryEntry entry in properties)
            {
                if (!(entry.Key is string key) ||
                    !_codec.TryParseKey(key, out int owner) ||
                    owner == own)
                {
                    continue;
                }

                // A placement is kept only when its payload decodes and its owner is still in the
                // room. A null tombstone, a payload that fails to decode, or a leftover key of a
                // departed player removes the owner's entry instead.
                if (entry.Value is string payload &&
                    _codec.TryDecode(payload, out AnchorPlacement placement) &&
                    PhotonNetwork.CurrentRoom.GetPlayer(owner) != null)
                {
                    _board.Set(owner, placement);
                }
                else
                {
                    _board.Remove(owner);
                }
            }
        }

        private void Write(int owner, string payload)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            Hashtable properties = new Hashtable();
            // Writes one key per call. The null payload written by RemoveOwn and by the departure
            // path is read back by Read on other clients as a removal.
            properties.Add(_codec.KeyOf(owner), payload);
            PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            // A scene change may destroy the block the placement stood on, so everyone
            // drops it at once.
            if (_board.Has(PhotonNetwork.LocalPlayer.ActorNumber))
            {
                // Has is checked before the board is cleared, because RemoveOwn must still publish
                // the removal to the room. Remote anchors are only dropped locally, and this
                // client writes no removal for their keys.
                RemoveOwn();
            }

            _board.Clear();
        }
    }
}
