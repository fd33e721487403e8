using UnityEngine;

namespace Velvinex.Unity;

/// <summary>Which colliders a rope ignores, and how the others hold it.</summary>
public interface IColliderFilter
{
    bool Ignores(Collider collider);

    ShellShape ShellOf(Collider collider);
}
