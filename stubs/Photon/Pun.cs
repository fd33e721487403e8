// Stand-in for Photon PUN: one client in an in-process room, and the host controls that play the other players.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// Only All exists here. PUN also offers Others, MasterClient and buffered targets.
    /// </summary>
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();

        /// <summary>
        /// This only stores the flag. In PUN, turning offline mode on also creates an offline room
        /// in which the local client is master, while here InRoom and IsMasterClient ignore it.
        /// </summary>
        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; internal set; }
        /// <summary>Kept across joins; actor -1 outside a room.</summary>
        public static Player LocalPlayer { get; internal set; } = new Player(-1, "");
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(player => player.ActorNumber).ToArray() : new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(player => !player.IsLocal).ToArray();

        /// <summary>The target gets every callback interface it implements.</summary>
        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target))
            {
                Targets.Add(target);
            }
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        /// <summary>Recorded for the host as sent to the others.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }

            PhotonHost.SentEvents.Add((eventCode, eventContent, raiseEventOptions));
            return true;
        }

        /// <summary>Calls every registered target of that kind; one removed during the pass is skipped.</summary>
        internal static void Raise<T>(Action<T> call)
        {
            foreach (object target in Targets.ToArray())
            {
                if (target is T typed && Targets.Contains(target))
                {
                    call(typed);
                }
            }
        }

        internal static void Reset()
        {
            Targets.Clear();
            CurrentRoom = null;
            LocalPlayer = new Player(-1, "");
            OfflineMode = false;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }

        /// <summary>Calls the method of that name on the view's components.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                method?.Invoke(component, parameters);
            }
        }
    }

    /// <summary>Host controls: the local client joins as an actor, and the host plays everyone else.</summary>
    public static class PhotonHost
    {
        /// <summary>The room; players added before the join are already there when the client joins.</summary>
        private static Room _room;

        private static Room Room => _room ??= new Room();

        /// <summary>Events this client raised.</summary>
        public static List<(byte Code, object Content, RaiseEventOptions Options)> SentEvents { get; } =
            new List<(byte Code, object Content, RaiseEventOptions Options)>();

        public static void JoinRoom(int actor, string nickName, bool isMaster)
        {
            Player local = PhotonNetwork.LocalPlayer;
            local.ActorNumber = actor;
            local.NickName = nickName;
            Room.Players[actor] = local;
            if (isMaster)
            {
                Room.MasterClientId = actor;
            }

            PhotonNetwork.CurrentRoom = Room;
            PhotonNetwork.Raise<IMatchmakingCallbacks>(target => target.OnJoinedRoom());
        }

        public static Player AddPlayer(int actor, string nickName)
        {
            Player player = new Player(actor, nickName);
            Room.Players[actor] = player;
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.Raise<IInRoomCallbacks>(target => target.OnPlayerEnteredRoom(player));
            }

            return player;
        }

        /// <summary>A departing master hands over to the lowest active actor, as Photon does.</summary>
        public static void RemovePlayer(int actor)
        {
            Player player = Room.GetPlayer(actor);
            Room.Players.Remove(actor);
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.Raise<IInRoomCallbacks>(target => target.OnPlayerLeftRoom(player));
            }

            int next = Room.Players.Values.Where(other => !other.IsInactive).Select(other => other.ActorNumber).DefaultIfEmpty().Min();
            if (Room.MasterClientId == actor && next != 0)
            {
                SwitchMaster(next);
            }
        }

        /// <summary>Going inactive reads as leaving (the player stays listed), coming back as entering.</summary>
        public static void SetInactive(int actor, bool inactive)
        {
            Player player = Room.GetPlayer(actor);
            player.IsInactive = inactive;
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.Raise<IInRoomCallbacks>(target =>
                {
                    if (inactive)
                    {
                        target.OnPlayerLeftRoom(player);
                    }
                    else
                    {
                        target.OnPlayerEnteredRoom(player);
                    }
                });
            }
        }

        public static void SwitchMaster(int actor)
        {
            Room.MasterClientId = actor;
            if (PhotonNetwork.InRoom)
            {
                Player master = Room.GetPlayer(actor);
                PhotonNetwork.Raise<IInRoomCallbacks>(target => target.OnMasterClientSwitched(master));
            }
        }

        /// <summary>The room is closed with everything in it.</summary>
        public static void LeaveRoom()
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            _room = null;
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer.ActorNumber = -1;
            PhotonNetwork.Raise<IMatchmakingCallbacks>(target => target.OnLeftRoom());
        }

        public static bool SetRoomPropertiesAs(int actor, Hashtable props, Hashtable expected = null)
        {
            return Room.SetAs(actor, props, expected);
        }

        public static void SetPlayerPropertiesAs(int actor, Hashtable props)
        {
            Room.GetPlayer(actor).SetCustomProperties(props);
        }

        public static void SendEventAs(int actor, byte code, object content)
        {
            if (PhotonNetwork.InRoom)
            {
                EventData data = new EventData { Code = code, CustomData = content };
                PhotonNetwork.Raise<IOnEventCallback>(target => target.OnEvent(data));
            }
        }

        public static void Reset()
        {
            _room = null;
            SentEvents.Clear();
            PhotonNetwork.Reset();
        }
    }
}
