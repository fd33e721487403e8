/*
 * Plugin entry point: Awake reads the config and assets from the plugin's folder, applies every
 * Harmony patch in this assembly, then creates a hidden driver object that persists across scene
 * loads. OnDestroy removes the patches.
 */
using BepInEx;
using HarmonyLib;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin;

[BepInPlugin(Guid, Name, Version)]
public sealed class PelrirexPlugin : BaseUnityPlugin
{
    public const string Guid = "velvinex";
    public const string Name = "Rope Carabiner";
    public const string Version = "1.1.2";

    private Harmony _harmony;

    private void Awake()
    {
        PelrirexConfig config = new PelrirexConfig(Config);
        PelrirexAssets assets = new PelrirexAssets(System.IO.Path.GetDirectoryName(Info.Location));

        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(PelrirexPlugin).Assembly);

        GameObject driverObject = new GameObject(Name);
        // Kept inactive so the driver's OnEnable runs only on SetActive(true), after Initialize
        // has set its fields.
        driverObject.SetActive(false);
        DontDestroyOnLoad(driverObject);
        driverObject.hideFlags = HideFlags.HideAndDontSave;
        PelrirexDriver driver = driverObject.AddComponent<PelrirexDriver>();
        driver.Initialize(config, assets, Logger);
        driverObject.SetActive(true);

        Logger.LogInfo($"{nameof(PelrirexPlugin)} {Version} loaded");
    }

    private void OnDestroy()
    {
        // Removes the patches made by this Harmony instance.
        _harmony?.UnpatchSelf();
    }
}
