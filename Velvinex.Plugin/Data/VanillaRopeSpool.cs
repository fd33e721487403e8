using UnityEngine;

namespace Velvinex.Plugin.Data;

/// <summary>
/// The game's own rope spool item, whose look, anchors and rope material the mod borrows. Looked for on each read
/// until one exists, then kept; Unity's null test looks again once the kept one is destroyed.
/// </summary>
public sealed class VanillaRopeSpool
{
    private RopeSpool _spool;

    public RopeSpool Spool
    {
        get
        {
            if (_spool == null) _spool = Object.FindObjectOfType<RopeSpool>();
            return _spool;
        }
    }

    public Item Item => Spool == null ? null : Spool.GetComponent<Item>();

    public RopeTier Tier => Spool == null ? null : Spool.ropeTier;

    public Material RopeMaterial => Tier?.ropeMaterial;
}
