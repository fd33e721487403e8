// Stand-in for the game: physics helpers and layers, the main camera and its movement, camera feel, and sounds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class HelperFunctions
{
    public enum LayerType { TerrainMap, TerrainMapAndMapObjects }

    internal const string TerrainLayer = "Terrain", MapLayer = "Map", MapObjectsLayer = "Default";

    public static int GetMask(LayerType layerType) => layerType == LayerType.TerrainMap
        ? LayerMask.GetMask(TerrainLayer, MapLayer)
        : LayerMask.GetMask(TerrainLayer, MapLayer, MapObjectsLayer);

    /// <summary>The first hit from one point to the other on those layers, swept with the radius; empty when clear.</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        Vector3 offset = to - from;
        float length = offset.magnitude;
        RaycastHit hit = default;
        if (length <= 0f) return hit;
        Vector3 direction = offset / length;
        if (radius > 0f) Physics.SphereCast(from, radius, direction, out hit, length, GetMask(layerType), triggerInteraction);
        else Physics.Raycast(from, direction, out hit, length, GetMask(layerType), triggerInteraction);
        return hit;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake() => instance = this;
}

/// <summary>Each late frame puts the camera at the local character's eyes, looking where it looks.</summary>
public class MainCameraMovement : MonoBehaviour
{
    private const float EyesAboveCenter = 0.5f;

    private void LateUpdate()
    {
        if (Character.localCharacter != null) CharacterCam();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CharacterCam()
    {
        Character character = Character.localCharacter;
        transform.position = character.Center + Vector3.up * EyesAboveCenter;
        if (character.data.lookDirection != Vector3.zero) transform.rotation = Quaternion.LookRotation(character.data.lookDirection);
        if (GamefeelHandler.instance != null) transform.Rotate(GamefeelHandler.instance.GetRotation(), Space.World);
    }
}

/// <summary>A camera kick (Euler degrees) that dies away.</summary>
public class GamefeelHandler : MonoBehaviour
{
    private const float Recovery = 8f;

    public static GamefeelHandler instance;

    public Vector3 rotation;

    private void Awake() => instance = this;

    private void Update() => rotation = Vector3.Lerp(rotation, Vector3.zero, Mathf.Min(Recovery * Time.deltaTime, 1f));

    public Vector3 GetRotation() => rotation;
}

public class SFX_Settings
{
    public float volume = 1f, volume_Variation, pitch = 1f, pitch_Variation, range = 30f;
}

public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips;
    public SFX_Settings settings = new SFX_Settings();
}

/// <summary>Plays sounds as a record: which clip, where, how loud and how high.</summary>
public class SFX_Player : MonoBehaviour
{
    public readonly struct Played
    {
        public Played(AudioClip clip, Vector3 position, float volume, float pitch)
        {
            Clip = clip;
            Position = position;
            Volume = volume;
            Pitch = pitch;
        }

        public AudioClip Clip { get; }
        public Vector3 Position { get; }
        public float Volume { get; }
        public float Pitch { get; }
    }

    private static readonly System.Random Random = new System.Random();

    public static SFX_Player instance;

    public readonly List<Played> played = new List<Played>();

    private void Awake() => instance = this;

    /// <summary>A random clip, the volume lowered by up to its variation, the pitch moved by up to its variation.</summary>
    public void PlaySFX(SFX_Instance sfx, Vector3 position)
    {
        SFX_Settings settings = sfx.settings;
        AudioClip clip = sfx.clips != null && sfx.clips.Length > 0 ? sfx.clips[Random.Next(sfx.clips.Length)] : null;
        float volume = settings.volume * (1f - settings.volume_Variation * (float)Random.NextDouble());
        float pitch = settings.pitch + settings.pitch_Variation * (2f * (float)Random.NextDouble() - 1f);
        played.Add(new Played(clip, position, volume, pitch));
    }
}
