using UnityEngine;

namespace Velvinex.Unity;

/// <summary>
/// Moves vectors between the engine-free model (System.Numerics) and Unity.
/// </summary>
public static class VectorConversion
{
    public static Vector3 ToUnity(this System.Numerics.Vector3 value) => new Vector3(value.X, value.Y, value.Z);

    public static System.Numerics.Vector3 ToNumerics(this Vector3 value) => new System.Numerics.Vector3(value.x, value.y, value.z);
}
