/*
 * Exchanges the mod's version string through a player custom property and compares each other
 * player's value with the local one. Joining publishes the local version and checks everyone
 * already present. Later joins and property updates run Check again, which logs a match as info
 * and a mismatch as a warning. _reported keeps the last version seen per actor number, so each
 * value is handled once until it changes.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Velvinex.Plugin.Patches;

namespace Velvinex.Plugin.Network
{
    /// <summary>
    /// Tells the room when someone runs a different build. The warning goes into the game's
    /// own connection log and the BepInEx log.
    /// </summary>
    public sealed class ModVersionCheck : PhotonRoomCallbacks
    {
        private const string VersionKey = "rkb.ver";

        private readonly string _version;

        private readonly ManualLogSource _log;

        /// <summary>Versions already reported, so a player is warned once per change.</summary>
        private readonly Dictionary<int, string> _reported = new Dictionary<int, string>();

        public ModVersionCheck(string version, ManualLogSource log)
        {
            _version = version;
            _log = log;
        }

        public override void OnJoinedRoom()
        {
            // Reset on every join, so players met in an earlier room are reported again.
            _reported.Clear();

            Player own = PhotonNetwork.LocalPlayer;
            Hashtable properties = new Hashtable { { VersionKey, _version } };
            own.SetCustomProperties(properties);

            foreach (Player other in PhotonNetwork.PlayerListOthers)
            {
                Check(other);
            }
        }

        public override void OnLeftRoom()
        {
            _reported.Clear();
        }

        public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            // This callback also fires for the local player's own update; Check returns early in
            // that case.
            if (changedProps.ContainsKey(VersionKey))
            {
                Check(targetPlayer);
            }
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // A newcomer may not have set the property yet. Check then returns, and the later
            // property update reports the player.
            Check(newPlayer);
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            _reported.Remove(otherPlayer.ActorNumber);
        }

        private void Check(Player player)
        {
            if (player.IsLocal)
            {
                return;
            }

            if (!(player.CustomProperties[VersionKey] is string version))
            {
                return;
            }

            // For example, a player who reports the same version twice is handled once, but a
            // switch to a different version logs again.
            if (_reported.TryGetValue(player.ActorNumber, out string previous) && previous == version)
            {
                return;
            }

            _reported[player.ActorNumber] = version;

            if (version == _version)
            {
                _log.LogInfo($"{nameof(ModVersionCheck)}: {player.NickName} has Rope Carabiner {version}");
            }
            else
            {
                Warn(player, version);
            }
        }

        private void Warn(Player player, string version)
        {
            _log.LogWarning($"{nameof(ModVersionCheck)}: {player.NickName} has Rope Carabiner {version}, you have {_version} — ropes may behave differently");

            PlayerConnectionLog log = PelrirexHooks.ConnectionLog;
            // The connection log may be unset, so only the BepInEx warning is certain to appear.
            if (log != null)
            {
                log.AddMessage($"Rope Carabiner: {log.GetColorTag(log.userColor)}{player.NickName}</color> {version} ≠ {_version}");
            }
        }
    }
}
