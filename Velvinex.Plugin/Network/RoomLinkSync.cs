/*
 * Drives the link registry from Photon room events. On join it rebuilds from the room snapshot;
 * afterwards it feeds each property update through the transport and applies the host's max
 * length. Only the master client does repair work: it unties links whose actors are gone and
 * deletes keys the sweeper reports as stale, on a timer in Tick and also on departures or a host
 * switch. Tick has to run each frame to keep _now current, since _now stamps incoming updates
 * handed to the sweeper.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;

namespace Velvinex.Plugin.Network
{
    /// <summary>
    /// Photon room state machine for carabiner links: reconstructs from the snapshot on
    /// join, publishes local requests, processes remote changes, and lets the master client
    /// repair state after departures or stale links. No item lookup or inventory reads live
    /// here.
    /// </summary>
    public sealed class RoomLinkSync : PhotonRoomCallbacks
    {
        /// <summary>
        /// Host chores run at most about every 2 seconds. SweepMaxAge is the age limit passed to
        /// the sweeper when collecting stale keys.
        /// </summary>
        private const float HostChoresInterval = 2f;
        private const float SweepMaxAge = 30f;

        private readonly PhotonLinkTransport _transport;
        private readonly LinkRegistry _registry;
        private readonly UntiedKeySweeper _sweeper;
        private readonly DepartedUntieRule _departedRule;
        private readonly LobbyRopeSettings _settings;
        private readonly PelrirexConfig _config;
        /// <summary>
        /// Reused buffers; _present is cleared at the start of each UntieDeparted pass.
        /// </summary>
        private readonly HashSet<int> _present = new HashSet<int>();
        private readonly List<RopeLink> _departed = new List<RopeLink>();
        private readonly List<LinkUpdate> _stale = new List<LinkUpdate>();

        private float _hostTimer;
        /// <summary>
        /// Time of the last Tick. Property updates that arrive between ticks are stamped with it.
        /// </summary>
        private float _now;

        public RoomLinkSync(
            PhotonLinkTransport transport,
            LinkRegistry registry,
            UntiedKeySweeper sweeper,
            DepartedUntieRule departedRule,
            LobbyRopeSettings settings,
            PelrirexConfig config)
        {
            _transport = transport;
            _registry = registry;
            _sweeper = sweeper;
            _departedRule = departedRule;
            _settings = settings;
            _config = config;
        }

        /// <summary>
        /// True only during the synchronous read of the join snapshot in OnJoinedRoom.
        /// </summary>
        public bool IsReadingSnapshot { get; private set; }

        public bool IsHost => PhotonNetwork.IsMasterClient;

        public override void Enable()
        {
            _config.MaxLengthEntry.SettingChanged += OnMaxLengthChanged;
            base.Enable();
        }

        public override void Disable()
        {
            base.Disable();

            if (!(_config.MaxLengthEntry is null))
            {
                _config.MaxLengthEntry.SettingChanged -= OnMaxLengthChanged;
            }
        }

        public void Tick(float deltaTime, float now)
        {
            _now = now;

            if (!PhotonNetwork.InRoom || !IsHost)
            {
                return;
            }

            _hostTimer += deltaTime;
            if (_hostTimer < HostChoresInterval)
            {
                return;
            }

            // The timer resets to zero instead of subtracting the interval, so any overshoot is
            // dropped. With 0.5 second frames, the chores run on every fourth Tick.
            _hostTimer = 0f;
            UntieDeparted();
            SweepUntied();
        }

        public override void OnJoinedRoom()
        {
            // State from any previous room is dropped and the local actor is bound before the
            // snapshot is read, because reading the snapshot feeds the registry.
            _registry.Clear();
            _sweeper.Clear();
            _settings.ForgetHost();
            _registry.Bind(PhotonNetwork.LocalPlayer.ActorNumber);

            IsReadingSnapshot = true;
            ReadProperties(PhotonNetwork.CurrentRoom.CustomProperties);
            IsReadingSnapshot = false;

            // A client that is already master on joining, such as the room creator, republishes
            // the max length and unties departed links at once instead of waiting for the timer.
            if (IsHost)
            {
                TakeHostDuties();
            }
        }

        public override void OnLeftRoom()
        {
            _registry.Clear();
            _sweeper.Clear();
            _settings.ForgetHost();
        }

        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            ReadProperties(propertiesThatChanged);
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (IsHost)
            {
                UntieDeparted();
            }
        }

        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            if (IsHost)
            {
                TakeHostDuties();
            }
        }

        private void ReadProperties(Hashtable properties)
        {
            _transport.Dispatch(properties, _registry, _sweeper, _now);

            // The max length is read from the same payload; if its key is absent, the current
            // setting stays.
            if (_transport.TryReadMaxLength(properties, out float maxLength))
            {
                _settings.ApplyHostMaxLength(maxLength);
            }
        }

        private void TakeHostDuties()
        {
            _transport.PublishMaxLength(_config.MaxLength);
            UntieDeparted();
        }

        private void OnMaxLengthChanged(object sender, System.EventArgs arguments)
        {
            if (PhotonNetwork.InRoom && IsHost)
            {
                _transport.PublishMaxLength(_config.MaxLength);
            }
        }

        private void UntieDeparted()
        {
            _present.Clear();

            // Inactive players count as gone. Each active player's anchor actor counts as present
            // along with that player.
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                if (!player.IsInactive)
                {
                    _present.Add(player.ActorNumber);
                    _present.Add(AnchorActors.Of(player.ActorNumber));
                }
            }

            // The local client stands in for the Unity-only local sentinels, so keep those
            // links alive while it is in the room.
            foreach (RopeLink link in _registry.Links)
            {
                KeepLocal(link.FirstActor);
                KeepLocal(link.SecondActor);
            }

            // The rule picks from the registry's links using _present, and each picked link is
            // then untied.
            _departedRule.Collect(_registry.Links, _present, _departed);

            foreach (RopeLink link in _departed)
            {
                _registry.Untie(link);
            }
        }

        /// <summary>
        /// Counts a local-only sentinel (a negative actor that is not an anchor) as present.
        /// </summary>
        private void KeepLocal(int actor)
        {
            // Example: a negative actor that is not an anchor is kept here. A positive actor or an
            // anchor sentinel is left to the player list.
            if (actor < 0 && !AnchorActors.IsAnchor(actor))
            {
                _present.Add(actor);
            }
        }

        private void SweepUntied()
        {
            _sweeper.Collect(_now, SweepMaxAge, _stale);

            foreach (LinkUpdate update in _stale)
            {
                // Each delete only goes through if the key still holds the payload the sweeper
                // saw, so a key rewritten since then survives.
                _transport.DeleteIfUnchanged(update);
            }
        }
    }
}
