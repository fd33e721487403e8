/*
 * Checks the plugin's start-up and teardown, and the tie, untie, grab and release cycle between
 * the local actor 1 and its teammates. A tie is observed through the room property
 * rkb.link.1.<actor>, whose second '|' field is 1 while tied. A grab is observed through
 * rkb.end.1.<actor>.1, whose third field is 1 while held. Console output is redirected from before
 * the plugin starts, so its load message can be checked, and restored after teardown. Helpers tie
 * a teammate, hand out an item or aim at the slack rope, so each test reads as inputs followed by
 * asserted room state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Velvinex.Plugin;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using VelvinexHost;
using Xunit;
using Object = UnityEngine.Object;

namespace Velvinex.Tests.Jobs;

/// <summary>Load, tie / untie, grab / release, and the untie on death.</summary>
public sealed class LoadAndLinkTests : PlayTest
{
    private const string Tied12 = "rkb.link.1.2";

    // Field initializers run before the base constructor starts the plugin, so its log is caught.
    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// Capture swaps Console.Out for this writer as a side effect of initializing the field.
    /// </summary>
    private readonly StringWriter _log = Capture();

    private static StringWriter Capture()
    {
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        return log;
    }

    /// <summary>
    /// The base teardown runs first while output still goes to the capture; only then is the
    /// original console writer restored.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        Console.SetOut(_console);
    }

    /// <summary>
    /// Hold times are read from the live settings, so the tests follow whatever values are
    /// configured.
    /// </summary>
    private float TieSeconds => Setting<float>("Rope", "TieHoldSeconds").Value;
    private float UntieSeconds => Setting<float>("Rope", "UntieHoldSeconds").Value;

    /// <summary>
    /// Lists each method Harmony reports as patched whose patch info names the plugin's Guid among
    /// its owners, as "Type.Method" sorted by name, so it compares directly with an expected array;
    /// patches from other owners are left out.
    /// </summary>
    private static string[] OwnPatches() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(PelrirexPlugin.Guid))
        .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();

    /// <summary>
    /// True only for a string payload whose second field is "1"; a missing key or an untied payload
    /// gives false.
    /// </summary>
    private static bool IsTied(string key) =>
        RoomProperties[key] is string payload && payload.Split('|')[1] == "1";

    /// <summary>
    /// Counts every rope under the driver, nested children included.
    /// </summary>
    private static int RopeCount => Object.FindObjectOfType<PelrirexDriver>().GetComponentsInChildren<RopeInteractible>().Length;

    [Fact]
    public void Load_WritesEverySetting_LogsAndPatches_DestroyUnpatches()
    {
        string file = Path.Combine(Session.ConfigFolder, PelrirexPlugin.Guid + ".cfg");
        // Keeps lines that are not '#' comments and contain " = ", so section headers drop out,
        // then takes the text before " = " as the key.
        string[] fileKeys = File.ReadAllLines(file).Where(l => !l.StartsWith("#") && l.Contains(" = ")).Select(l => l.Split(" = ")[0]).ToArray();
        string[] keys = Config.Keys.Select(k => k.Key).ToArray();
        // Both sides are sorted, so the file must list exactly the bound keys in any order.
        Assert.Equal(keys.OrderBy(k => k), fileKeys.OrderBy(k => k));
        // Every public PelrirexConfig property except File must be a bound key once "Entry" is
        // removed from its name: a MaxLengthEntry property needs a MaxLength key.
        foreach (PropertyInfo setting in typeof(PelrirexConfig).GetProperties().Where(p => p.Name != "File"))
            Assert.Contains(setting.Name.Replace("Entry", ""), keys);

        Assert.Contains("PelrirexPlugin 1.1.2 loaded", _log.ToString());
        Assert.NotNull(Object.FindObjectOfType<PelrirexDriver>()); // found only while active

        // Gathers targets from HarmonyPatch attributes on types and on public static methods,
        // keeping only attributes that give both a declaring type and a method name; Distinct
        // folds several patches of one method into one entry.
        string[] expected = typeof(PelrirexPlugin).Assembly.GetTypes()
            .SelectMany(t => t.GetCustomAttributes<HarmonyPatch>().Concat(t.GetMethods(BindingFlags.Static | BindingFlags.Public).SelectMany(m => m.GetCustomAttributes<HarmonyPatch>())))
            .Where(a => a.info.declaringType != null && a.info.methodName != null)
            .Select(a => a.info.declaringType.Name + "." + a.info.methodName).Distinct().OrderBy(n => n).ToArray();
        Assert.NotEmpty(expected);
        // Everything the attributes name must be patched under the plugin's id, and nothing more.
        Assert.Equal(expected, OwnPatches());

        Engine.LoadScene("Next");
        Session.Run(HostSession.FrameTime);
        Assert.NotNull(Object.FindObjectOfType<PelrirexDriver>()); // kept through scene loads

        // Destroying the plugin object and running one frame must leave no method patched under
        // its id.
        Object.Destroy(Plugin);
        Session.Run(HostSession.FrameTime);
        Assert.Empty(OwnPatches());
    }

    [Fact]
    public void Tie_HeldForTieTime_TiesAndHeldAgainUnties()
    {
        Character mate = AddTeammate(2, new Vector3(0f, 0f, 2f));
        LookAt(mate.Center);

        // Half the tie time ties nothing: the key is still empty and no rope exists.
        Hold(LinkKey, TieSeconds * 0.5f);
        Assert.Null(RoomProperties[Tied12]);
        Assert.Equal(0, RopeCount);

        Hold(LinkKey, TieSeconds + 0.1f);
        Assert.True(IsTied(Tied12));
        Assert.Equal(1, RopeCount);

        // Untying also needs the full hold; half of it leaves the link tied.
        Hold(LinkKey, UntieSeconds * 0.5f);
        Assert.True(IsTied(Tied12));

        Hold(LinkKey, UntieSeconds + 0.1f);
        Assert.False(IsTied(Tied12));
        Assert.Equal(0, RopeCount);
    }

    [Fact]
    public void Tie_NoPickOrNoAction_NothingTied()
    {
        Character mate = AddTeammate(2, new Vector3(0f, 0f, 2f));
        // Aims at the point, holds past the tie time and expects the given link key, actor 2's by
        // default, to stay empty.
        void NothingTiedAimingAt(Vector3 point, string key = Tied12)
        {
            LookAt(point);
            Hold(LinkKey, TieSeconds + 0.1f);
            Assert.Null(RoomProperties[key]);
        }

        // Each blocking condition is undone before the next, so only one acts at a time: dead,
        // bot, off-angle, out of range, walled off, fallen.
        mate.data.dead = true;
        NothingTiedAimingAt(mate.Center);
        mate.data.dead = false;
        mate.isBot = true;
        NothingTiedAimingAt(mate.Center);
        mate.isBot = false;
        NothingTiedAimingAt(mate.Center + Vector3.right * 1.5f); // about 37 degrees off, beyond LinkAimAngle
        NothingTiedAimingAt(AddTeammate(3, new Vector3(8f, 0f, 0f)).Center, "rkb.link.1.3"); // beyond Interaction.distance

        // A 2 × 4 m box on the Terrain layer at z = 1 stands between the player and the mate at z
        // = 2.
        GameObject wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Terrain") };
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 4f, 0.2f);
        wall.transform.position = new Vector3(0f, 1f, 1f);
        NothingTiedAimingAt(mate.Center);
        Object.Destroy(wall);

        Local.data.fallSeconds = 5f; // fallen: no target
        NothingTiedAimingAt(mate.Center);
    }

    [Fact]
    public void Tie_HoldingTheRopeToTheTarget_LinkKeyDoesNotUntie()
    {
        // While the local player holds the rope toward actor 2, the full untie hold on that same
        // teammate must leave the link tied.
        Character mate = TiedMate(2, new Vector3(0f, 0f, 2f));
        AimAtRope(mate);
        Tap(InteractKey);
        Assert.True(IsHeld(2));

        LookAt(mate.Center);
        Hold(LinkKey, UntieSeconds + 0.1f);
        Assert.True(IsTied(Tied12));
    }

    /// <summary>
    /// Sets the item directly as the character's current item, without equipping a slot.
    /// </summary>
    private static Item GiveItem(Character character)
    {
        Item item = new GameObject("Axe").AddComponent<Item>();
        character.data.currentItem = item;
        return item;
    }

    /// <summary>
    /// Asserts that the tie took, so later steps start from a tied link.
    /// </summary>
    private Character TiedMate(int actor, Vector3 position)
    {
        Character mate = TieTo(actor, position);
        Assert.True(IsTied(LinkKeyOf(actor)));
        return mate;
    }

    private static string LinkKeyOf(int actor) => "rkb.link.1." + actor;

    /// <summary>
    /// Reads actor 1's end of the link with the given actor; the third field is "1" while held.
    /// </summary>
    private static bool IsHeld(int actor) =>
        RoomProperties["rkb.end.1." + actor + ".1"] is string payload && payload.Split('|')[2] == "1";

    /// <summary>Looks at the middle of the slack rope to the teammate, where it hangs below the two torsos.</summary>
    private void AimAtRope(Character mate) => LookAt(Vector3.Lerp(Local.Center, mate.Center, 0.5f) + Vector3.down * 0.5f);

    [Fact]
    public void Grab_InteractOnAimedRope_GrabsAndReleases_HeldRopeFirst()
    {
        // Two tied teammates in different directions give two ropes to aim at; the axe shows what
        // becomes of a carried item on a grab.
        Character second = TiedMate(2, new Vector3(0f, 0f, 2f));
        Character third = TiedMate(3, new Vector3(2f, 0f, 0f));
        Item axe = GiveItem(Local);

        AimAtRope(second);
        Tap(InteractKey);
        Assert.True(IsHeld(2));
        Assert.Null(Local.data.currentItem);
        // Grabbing clears the current item and deactivates its object.
        Assert.False(axe.gameObject.activeSelf);

        AimAtRope(third);
        Tap(InteractKey); // the held rope comes first: it is let go
        Assert.False(IsHeld(2));
        Assert.False(IsHeld(3));
        // A second tap with the same aim then grabs the third rope.
        Tap(InteractKey);
        Assert.True(IsHeld(3));

        LookAt(Local.Center + new Vector3(-3f, 3f, -3f)); // the held rope answers wherever the view is
        Tap(InteractKey);
        Assert.False(IsHeld(3));
    }

    [Fact]
    public void Grab_FootingRejectedOrItemAfterGrace_LetsGo()
    {
        Character mate = TiedMate(2, new Vector3(0f, 0f, 2f));
        AimAtRope(mate);

        Local.data.isClimbingAnything = true;
        Tap(InteractKey);
        Assert.False(IsHeld(2)); // a climbing hand grabs nothing

        Local.data.isClimbingAnything = false;
        Tap(InteractKey);
        Assert.True(IsHeld(2));
        // Starting to climb while holding makes the hand let go within one frame.
        Local.data.isClimbingAnything = true;
        Session.Run(HostSession.FrameTime);
        Assert.False(IsHeld(2));

        Local.data.isClimbingAnything = false;
        Tap(InteractKey);
        GiveItem(Local); // within the grab grace the item is being put away
        Session.Run(0.2f);
        Assert.True(IsHeld(2));
        // After another 0.4 s the grace has run out and the item makes the hand let go, so the
        // grace ends between 0.2 and 0.6 s after the item appears.
        Session.Run(0.4f);
        Assert.False(IsHeld(2));
    }

    [Fact]
    public void Death_HostUntiesAnyDeadPlayersLinks_OthersOnlyTheirOwn()
    {
        Character second = TiedMate(2, new Vector3(0f, 0f, 2f));
        Character third = AddTeammate(3, new Vector3(2f, 0f, 0f));
        // Player 2 writes a tied link to 3 itself; its tie id 8589934593 equals (2 << 32) | 1 and
        // its writer field is 2.
        PhotonHost.SetRoomPropertiesAs(2, new Hashtable { { "rkb.link.2.3", "1|1|8589934593|2|1" } });
        Session.Run(HostSession.FrameTime);
        Assert.Equal(2, RopeCount);

        // The local player is host here, so it unties 2.3 even though it is not part of that link,
        // and leaves 1.2 tied.
        third.data.dead = true;
        Session.Run(HostSession.FrameTime);
        Assert.False(IsTied("rkb.link.2.3"));
        Assert.True(IsTied(Tied12));

        // With actor 2 as master, the local player is a guest from here on.
        PhotonHost.SwitchMaster(2);
        second.data.dead = true;
        Session.Run(0.1f);
        Assert.True(IsTied(Tied12)); // the partner's death is the host's to handle

        // A guest still unties its own links on its own death, and the rope goes with them.
        Local.data.dead = true;
        Session.Run(HostSession.FrameTime);
        Assert.False(IsTied(Tied12));
        Assert.Equal(0, RopeCount);
    }
}
