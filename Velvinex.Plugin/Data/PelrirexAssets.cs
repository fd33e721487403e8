/*
 * Loads three sprites and two audio clips from disk in the constructor and exposes them as
 * get-only properties, so each file is read once per instance. Each sprite is made by decoding the
 * file's bytes into a texture and wrapping the whole texture, while both clips are decoded by a
 * single WavReader.
 */
using System.IO;
using UnityEngine;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Loads the mod's own art and sounds once, from the assets folder inside the plugin folder.
/// </summary>
public sealed class PelrirexAssets
{
    private const string AssetsFolder = "Assets";
    private const string ReticleFile = "carabiner_reticle.png";
    private const string HookIndicatorFile = "hook_indicator.png";
    private const string HookRetractFile = "hook_retract.png";
    private const string LockFile = "carabiner_lock.wav";
    private const string UnlockFile = "carabiner_unlock.wav";
    /// <summary>
    /// A normalized pivot of one half on each axis puts the sprite's pivot at its middle.
    /// </summary>
    private const float CenterPivot = 0.5f;

    public PelrirexAssets(string pluginFolder)
    {
        var assets = Path.Combine(pluginFolder, AssetsFolder);
        var wav = new WavReader();

        ReticleSprite = LoadSprite(Path.Combine(assets, ReticleFile));
        HookIndicatorSprite = LoadSprite(Path.Combine(assets, HookIndicatorFile));
        HookRetractSprite = LoadSprite(Path.Combine(assets, HookRetractFile));
        LockClip = wav.Read(Path.Combine(assets, LockFile));
        UnlockClip = wav.Read(Path.Combine(assets, UnlockFile));
    }

    public Sprite ReticleSprite { get; }
    public Sprite HookIndicatorSprite { get; }
    public Sprite HookRetractSprite { get; }
    public AudioClip LockClip { get; }
    public AudioClip UnlockClip { get; }

    private Sprite LoadSprite(string path)
    {
        // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
        // decoded image. That is why the rect below reads the width and height after loading.
        // Mipmaps are off.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(path) };
        texture.LoadImage(File.ReadAllBytes(path));
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                             new Vector2(CenterPivot, CenterPivot));
    }
}
