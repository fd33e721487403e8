using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

namespace VelvinexHost;

/// <summary>
/// Does BepInEx's part and the game's part of starting the plugin: a fresh engine and room, the loader starting
/// Velvinex.Plugin.dll from this build folder, the game's level, and the room joined as actor 1, the master.
/// </summary>
public sealed class HostSession
{
    public const int FramesPerSecond = 60;
    public const float FrameTime = 1f / FramesPerSecond;
    public const int LocalActor = 1;
    public const string LocalName = "Host";

    private HostSession(string pluginPath, string configFolder, List<BaseUnityPlugin> plugins, Character local)
    {
        PluginPath = pluginPath;
        ConfigFolder = configFolder;
        Plugins = plugins;
        LocalCharacter = local;
    }

    public static string DefaultPluginPath => Path.Combine(AppContext.BaseDirectory, "Velvinex.Plugin.dll");
    public static string DefaultConfigFolder => Path.Combine(AppContext.BaseDirectory, "config");

    public string PluginPath { get; }
    public string ConfigFolder { get; }
    public List<BaseUnityPlugin> Plugins { get; }
    public Character LocalCharacter { get; }

    public static HostSession Start(string configFolder = null, string pluginPath = null)
    {
        pluginPath ??= DefaultPluginPath;
        configFolder ??= DefaultConfigFolder;
        Engine.Reset();
        PhotonHost.Reset();
        List<BaseUnityPlugin> plugins = Chainloader.LoadPlugins(pluginPath, configFolder);
        Character local = PelrirexLevel.Load();
        PhotonHost.JoinRoom(LocalActor, LocalName, true);
        return new HostSession(pluginPath, configFolder, plugins, local);
    }

    /// <summary>Steps the engine at <see cref="FramesPerSecond"/> for the given time; returns the frames run.</summary>
    public int Run(float seconds)
    {
        int frames = (int)MathF.Round(seconds * FramesPerSecond);
        for (int frame = 0; frame < frames; frame++) Engine.Step(FrameTime);
        return frames;
    }
}
