using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using VelvinexHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velvinex.Tests.Jobs;

/// <summary>
/// Starts the plugin the way the host example does (loader, level, room joined as actor 1), in a config folder of
/// its own, and plays it as a player would: keys pressed, the view turned, frames stepped.
/// </summary>
public abstract class PlayTest : IDisposable
{
    protected const string LinkKey = "<Keyboard>/g";
    protected const string InteractKey = "<Keyboard>/e";

    protected readonly HostSession Session;
    private readonly string _configFolder;

    protected PlayTest()
    {
        _configFolder = Path.Combine(Path.GetTempPath(), "velvinex-tests", Guid.NewGuid().ToString("N"));
        Session = HostSession.Start(_configFolder);
        Session.Run(0.1f);
    }

    public virtual void Dispose()
    {
        InputHost.ReleaseAll();
        Engine.Reset();
        PhotonHost.Reset();
        if (Directory.Exists(_configFolder)) Directory.Delete(_configFolder, true);
    }

    protected Character Local => Session.LocalCharacter;
    protected BaseUnityPlugin Plugin => Session.Plugins[0];
    protected ConfigFile Config => Plugin.Config;
    protected static Hashtable RoomProperties => PhotonNetwork.CurrentRoom.CustomProperties;

    protected ConfigEntry<T> Setting<T>(string section, string key) => (ConfigEntry<T>)Config[new ConfigDefinition(section, key)];

    /// <summary>A teammate joins the room and its character stands at the position.</summary>
    protected static Character AddTeammate(int actor, Vector3 position) =>
        PelrirexLevel.AddCharacter(PhotonHost.AddPlayer(actor, "Player" + actor), position);

    /// <summary>A teammate joins at the position and is tied by holding the link key toward it for the tie time.</summary>
    protected Character TieTo(int actor, Vector3 position)
    {
        Character mate = AddTeammate(actor, position);
        LookAt(mate.Center);
        Hold(LinkKey, Setting<float>("Rope", "TieHoldSeconds").Value + 0.1f);
        return mate;
    }

    /// <summary>Turns the local character's view toward the point.</summary>
    protected void LookAt(Vector3 point)
    {
        Local.data.lookDirection = (point - (Local.Center + Vector3.up * 0.5f)).normalized;
        Session.Run(HostSession.FrameTime);
    }

    /// <summary>Holds the key for the time, then lets go of it for a frame.</summary>
    protected void Hold(string controlPath, float seconds)
    {
        InputHost.Press(controlPath);
        Session.Run(seconds);
        InputHost.Release(controlPath);
        Session.Run(HostSession.FrameTime);
    }

    protected void Tap(string controlPath) => Hold(controlPath, HostSession.FrameTime);
}
