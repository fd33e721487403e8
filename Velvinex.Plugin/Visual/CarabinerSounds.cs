/*
 * Builds four sound instances from two clips, at normal and at lowered pitch, and plays one on
 * request at a world position through the game's SFX player. Each play first rewrites the instance
 * volume from the config, scaled by 0.6 for the hook variants, so a changed volume setting applies
 * to the next click without rebuilding anything.
 */
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>Lock/unlock click played where the link attaches, reusing the game's SFX pipeline.</summary>
public sealed class CarabinerSounds
{
    private const float SoundRange = 40f;
    private const float PitchVariation = 0.08f;
    private const float HookPitch = 0.88f;
    private const float HookVolume = 0.6f;

    private readonly SFX_Instance _lock;
    private readonly SFX_Instance _unlock;
    private readonly SFX_Instance _hookLock;
    private readonly SFX_Instance _hookUnlock;
    private readonly PelrirexConfig _config;

    public CarabinerSounds(PelrirexAssets assets, PelrirexConfig config)
    {
        _config = config;
        _lock = Create(assets.LockClip, 1f);
        _unlock = Create(assets.UnlockClip, 1f);
        _hookLock = Create(assets.LockClip, HookPitch);
        _hookUnlock = Create(assets.UnlockClip, HookPitch);
    }

    public void PlayLock(Vector3 position)
    {
        Play(_lock, position);
    }

    public void PlayUnlock(Vector3 position)
    {
        Play(_unlock, position);
    }

    public void PlayHookLock(Vector3 position)
    {
        Play(_hookLock, position, HookVolume);
    }

    public void PlayHookUnlock(Vector3 position)
    {
        Play(_hookUnlock, position, HookVolume);
    }

    private void Play(SFX_Instance sound, Vector3 position, float volumeScale = 1f)
    {
        // Without an SFX player the click is skipped silently.
        if (SFX_Player.instance == null)
        {
            return;
        }

        // The volume is written into the instance's own settings on every call, so a config volume
        // of 0.5 gives 0.5 for a plain click and 0.5 × 0.6 = 0.3 for a hook click.
        sound.settings.volume = _config.SoundVolume.Value * volumeScale;
        SFX_Player.instance.PlaySFX(sound, position);
    }

    private SFX_Instance Create(AudioClip clip, float pitch)
    {
        SFX_Instance sound = ScriptableObject.CreateInstance<SFX_Instance>();
        sound.name = clip.name;
        sound.clips = new[] { clip };
        sound.settings = new SFX_Settings
        {
            volume = _config.SoundVolume.Value,
            volume_Variation = 0f,
            pitch = pitch,
            pitch_Variation = PitchVariation,
            range = SoundRange
        };

        // Keeps the created asset alive across scene loads, since the same four instances are
        // reused for every later play.
        Object.DontDestroyOnLoad(sound);
        return sound;
    }
}
