/*
 * Shares rope paths through Photon events. At a fixed cadence, the owning client encodes each
 * shared rope's corner points and materials and raises them to the other players, and receivers
 * hand them to their local path to follow. Each message carries the link key, the tie id and the
 * encoded floats. Receivers drop a message unless the link exists with the same tie id and they do
 * not own it. _lastSent suppresses messages that match the previous send within a small tolerance,
 * and _resendAll lifts that check once after a player joins.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Network
{
    /// <summary>
    /// Sends each shared rope's path to the other players, and follows the paths they
    /// push back when the local player does not own the rope.
    ///
    /// The message is the whole corner list, sent on every change rather than as deltas.
    /// </summary>
    public sealed class RopePathSync : PhotonRoomCallbacks, Photon.Realtime.IOnEventCallback
    {
        /// <summary>
        /// Floats within 0.01 of the last sent value count as unchanged, and paths go out at most
        /// every 0.1 seconds.
        /// </summary>
        private const byte EventCode = 173;
        private const float SendInterval = 0.1f;
        private const float SameTolerance = 0.01f;
        private const int KeyIndex = 0;
        private const int TieIndex = 1;
        private const int DataIndex = 2;
        private const int PayloadSize = 3;

        private static readonly Photon.Realtime.RaiseEventOptions ToOthers =
            new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others };

        private readonly LinkRegistry _registry;
        private readonly RopePathAuthority _authority = new RopePathAuthority();
        private readonly RopePathCodec _codec = new RopePathCodec();
        private readonly RopePresenterPool _ropes;
        private readonly Dictionary<string, float[]> _lastSent = new Dictionary<string, float[]>();
        /// <summary>
        /// Decode buffers reused by every received event.
        /// </summary>
        private readonly List<System.Numerics.Vector3> _contacts = new List<System.Numerics.Vector3>();
        private readonly List<float> _materials = new List<float>();

        private float _sendTimer;
        private bool _resendAll;

        public RopePathSync(LinkRegistry registry, RopePresenterPool ropes)
        {
            _registry = registry;
            _ropes = ropes;
        }

        /// <summary>Leads the local arc when it owns one, and sends changed arcs at the cadence.</summary>
        public void Tick(int localActor, float deltaTime)
        {
            foreach (RopeLink link in _registry.Links)
            {
                // Runs every frame: an owned rope whose path is still following remote data is
                // switched to leading its own.
                if (_authority.Owns(link, localActor) && _ropes.TryGetPath(link, out RopeWrapPath path) && path.IsFollowing)
                {
                    path.Lead();
                }
            }

            _sendTimer += deltaTime;
            if (_sendTimer < SendInterval)
            {
                return;
            }

            _sendTimer = 0f;

            foreach (RopeLink link in _registry.Links)
            {
                if (_authority.IsShared(link) && _authority.OwnerOf(link) == localActor)
                {
                    Send(link);
                }
            }

            // Cleared only after a send round, so a newcomer receives every shared rope once,
            // including ones unchanged since the last send.
            _resendAll = false;
        }

        public void Forget(RopeLink link)
        {
            // Without this, a new tie under the same key could be skipped if its first path
            // matched the last one sent for the old tie.
            _lastSent.Remove(link.Key);
        }

        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            if (photonEvent.Code != EventCode || !(photonEvent.CustomData is object[] payload) || payload.Length != PayloadSize)
            {
                return;
            }

            // The tie id is accepted only when it arrives as a long.
            if (!(payload[KeyIndex] is string key) || !(payload[TieIndex] is long tieId) || !(payload[DataIndex] is float[] data))
            {
                return;
            }

            if (!LinkKeys.TryParse(key, out int low, out int high) || !_registry.TryGet(low, high, out RopeLink link))
            {
                return;
            }

            // A shape captured under a previous tie describes a rope that has since been
            // untied and tied again, and replaying it would hang the new link off the old one.
            if (link.TieId != tieId)
            {
                return;
            }

            if (_authority.Owns(link, _registry.LocalActor) || !_ropes.TryGetPath(link, out RopeWrapPath path) || !_codec.TryDecode(data, _contacts, _materials))
            {
                return;
            }

            path.Follow(_contacts, _materials);
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            _resendAll = true;
        }

        private void Send(RopeLink link)
        {
            if (!_ropes.TryGetPath(link, out RopeWrapPath path) || path.Points.Count < 2)
            {
                return;
            }

            float[] data = _codec.Encode(path.Points, path.Materials);

            // The comparison is against the last data sent, not the last frame. Slow drift
            // therefore builds up until one value differs by more than 0.01, and then the path is
            // sent.
            if (!_resendAll &&
                _lastSent.TryGetValue(link.Key, out float[] last) &&
                IsSame(last, data))
            {
                return;
            }

            // Recorded before the event is raised, so the next round compares against this
            // message.
            _lastSent[link.Key] = data;

            object[] payload = new object[PayloadSize];
            payload[KeyIndex] = link.Key;
            payload[TieIndex] = link.TieId;
            payload[DataIndex] = data;

            Photon.Pun.PhotonNetwork.RaiseEvent(
                EventCode,
                payload,
                ToOthers,
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        private bool IsSame(float[] last, float[] data)
        {
            // Example: a last value of 1.000 and a new one of 1.008 match, while 1.000 and 1.020
            // do not. Any change in length, such as an added corner, always counts as a change.
            if (last.Length != data.Length)
            {
                return false;
            }

            for (int index = 0; index < data.Length; index++)
            {
                if (System.Math.Abs(last[index] - data[index]) > SameTolerance)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
