/*
 * Drives the plugin through simulated key presses and session time to check the rope anchor, the
 * carabiner click sounds, and the debug dummy and overlay. Anchor tests follow a press, aim,
 * release cycle. Pressing shows a ghost. Releasing places the anchor, publishes it as the room
 * property rkb.anchor.1 and ties a rope to the local player. A further press drops it again.
 * Remote anchors are driven by writing rkb.anchor.<actor> as another actor through Put. The
 * helpers at the end find the live anchor, the ropes under the driver, the recorded sounds and
 * named HUD parts by what is in the scene.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Velvinex.Plugin;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Patches;
using Xunit;

namespace Velvinex.Tests.Jobs;

/// <summary>The anchor, the carabiner sounds and the debug tools, played from the plugin's start.</summary>
public sealed class AnchorSoundDebugTests : PlayTest
{
    /// <summary>
    /// Binding paths use the Input System's "&lt;Device&gt;/control" form and are pressed and
    /// released through InputHost.
    /// </summary>
    private const string AnchorKey = "<Keyboard>/h";
    private const string DummyKey = "<Keyboard>/f9";
    /// <summary>
    /// Room property key under which the local actor 1 publishes its anchor; other actors use their
    /// own number, as rkb.anchor.2 does below.
    /// </summary>
    private const string OwnAnchorKey = "rkb.anchor.1";
    private static readonly Vector3 Ground = new Vector3(0f, 0f, 3f);
    /// <summary>
    /// Offset from the anchor's position to its hook point; anchor sounds and the unlocked rope
    /// length are measured from anchor position plus this offset.
    /// </summary>
    private static readonly Vector3 HookAbovePlacement = new Vector3(0f, 0.4f, 0f);

    // ---- anchor ----

    [Fact]
    public void AnchorKeyAimsAGhostPlacesTheAnchorAndDropsIt()
    {
        LookAt(Ground);
        InputHost.Press(AnchorKey);
        Session.Run(0.2f);
        RopeAnchor ghost = Anchor();
        Assert.Equal("Velvinex Anchor Ghost", ghost.name);
        // With the ground in reach the aim object is named as a ghost but its Ghost flag stays
        // false; the flag is set only for an aim beyond range, as the next test shows.
        Assert.False(ghost.Ghost);
        Near(Ground, ghost.transform.position);
        // Nothing is published while the key is still held.
        Assert.False(RoomProperties.ContainsKey(OwnAnchorKey));

        InputHost.Release(AnchorKey);
        Session.Run(0.2f);
        Assert.Equal("Velvinex Anchor 1", Anchor().name);
        // Unity's overloaded == is true for a destroyed object, so this proves the ghost was
        // destroyed on release, where Assert.Null would still see the live C# reference.
        Assert.True(ghost == null);
        // The payload is '|'-separated floats whose first three are the anchor position; parsing
        // with the invariant culture reads '.' as the decimal point on any machine.
        float[] payload = ((string)RoomProperties[OwnAnchorKey]).Split('|').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        Near(Ground, new Vector3(payload[0], payload[1], payload[2]));
        // The anchor's rope is keyed with a negative first id and the owner's actor, here
        // rkb.link.-1000001.1.
        Assert.Contains("Velvinex Rope rkb.link.-1000001.1", Ropes());
        Assert.True(HudPart("Velvinex Hook Indicator").activeInHierarchy);
        Assert.Equal("3", HudPart("Velvinex Hook Meters").GetComponent<TMP_Text>().text);

        // The press that drops it starts no new aim while it is held, and its release places nothing.
        InputHost.Press(AnchorKey);
        Session.Run(0.3f);
        Assert.Null(Anchor());
        Assert.False(RoomProperties.ContainsKey(OwnAnchorKey));
        Assert.Empty(Ropes());
        Assert.False(HudPart("Velvinex Hook Indicator").activeInHierarchy);
        InputHost.Release(AnchorKey);
        Session.Run(0.2f);
        Assert.Null(Anchor());
        Assert.False(RoomProperties.ContainsKey(OwnAnchorKey));
    }

    [Fact]
    public void AnchorAimNeedsTheGroundInRangeAndFooting()
    {
        // Beyond the spool's anchor distance the ghost shows its ghost look and nothing is placed.
        LookAt(new Vector3(0f, 0f, 12f));
        InputHost.Press(AnchorKey);
        Session.Run(0.2f);
        // Aimed 12 m away, past the anchor distance, the ghost exists but is flagged.
        Assert.True(Anchor().Ghost);
        InputHost.Release(AnchorKey);
        Session.Run(0.2f);
        // Releasing an out-of-range aim removes the ghost and publishes nothing.
        Assert.Null(Anchor());
        Assert.False(RoomProperties.ContainsKey(OwnAnchorKey));

        // Aimed at the sky there is no ghost at all.
        LookAt(Local.Center + new Vector3(0f, 5f, 1f));
        InputHost.Press(AnchorKey);
        Session.Run(0.2f);
        Assert.Null(Anchor());
        InputHost.Release(AnchorKey);

        // Knocked down (falling), no aim.
        LookAt(Ground);
        Local.Fall(1f, 0f);
        InputHost.Press(AnchorKey);
        Session.Run(0.2f);
        Assert.Null(Anchor());
        InputHost.Release(AnchorKey);
    }

    [Theory]
    [InlineData("snap")]
    [InlineData("death")]
    public void OwnAnchorDropsBeyondSnapDistanceAndOnDeath(string cause)
    {
        // Both theory cases start from a placed and published anchor; each must remove the key,
        // the anchor and its rope within 0.1 s.
        PlaceAnchor();
        Assert.True(RoomProperties.ContainsKey(OwnAnchorKey));

        // Moving the player 30 m behind a ground anchor at z = 3 puts it beyond the snap distance;
        // the other case marks the player dead instead.
        if (cause == "snap") Local.transform.position = new Vector3(0f, 0f, -30f);
        else Local.data.dead = true;
        Session.Run(0.1f);

        Assert.False(RoomProperties.ContainsKey(OwnAnchorKey));
        Assert.Null(Anchor());
        Assert.Empty(Ropes());
    }

    [Fact]
    public void AnchorLengthLocksInFreeFallRetractsToItsFloorAndFreesOnFooting()
    {
        PlaceAnchor();
        // A fresh anchor starts unlocked, its length following the rope.
        Assert.False(PelrirexHooks.Hook.Locked);

        // Knocked off into the air above the hook.
        Local.transform.position = new Vector3(0f, 8f, 0f);
        Local.Fall(5f, 0f);
        Session.Run(0.5f);
        // Locked and Retracting together show that the length froze when the fall began and is now
        // being reeled in, with the retract HUD part shown.
        Assert.True(PelrirexHooks.Hook.Locked);
        Assert.True(PelrirexHooks.Hook.Retracting);
        Assert.True(HudPart("Velvinex Hook Retract").activeInHierarchy);
        float locked = PelrirexHooks.Hook.Meters;
        Session.Run(0.5f);
        float speed = Setting<float>("Anchor", "HookRetractSpeed").Value;
        // Over 0.5 s the length must shrink by half of HookRetractSpeed, within ±5 % of the speed:
        // at a speed of 2 the drop must lie between 0.9 and 1.1.
        Assert.InRange(locked - PelrirexHooks.Hook.Meters, speed * 0.45f, speed * 0.55f);

        // Down but still fallen: locked, retracted no shorter than MinLength, drawing the character to the hook.
        Local.transform.position = Vector3.zero;
        Local.data.avarageVelocity = Vector3.zero;
        // Within these 3 s the length reaches MinLength, matched to three decimals, and the
        // character is drawn past z = 0.5 toward the anchor at z = 3.
        Session.Run(3f);
        Assert.True(PelrirexHooks.Hook.Locked);
        Assert.Equal(Setting<float>("Rope", "MinLength").Value, PelrirexHooks.Hook.Meters, 3);
        Assert.True(Local.transform.position.z > 0.5f);

        // Back on its feet: unlocked, the length follows the rope again.
        Session.Run(1.5f);
        Assert.False(PelrirexHooks.Hook.Locked);
        Assert.False(HudPart("Velvinex Hook Retract").activeInHierarchy);
        // Once unlocked, the length is the straight distance from the hook point to the
        // character's centre plus 0.2, compared to one decimal: a 2.5 m path gives 2.7.
        float path = (Anchor().transform.position + HookAbovePlacement - Local.Center).magnitude;
        Assert.Equal(path + 0.2f, PelrirexHooks.Hook.Meters, 1);
    }

    [Fact]
    public void RemoteAnchorKeyShowsTheirsUntilDeletedUnreadableOrTheyLeave()
    {
        // Player 2 stands 5 m to the side, so its payload position (5, 0, 3) puts its anchor in
        // front of it.
        AddTeammate(2, new Vector3(5f, 0f, 0f));
        // A readable remote payload has nine '|' fields, the first three being the anchor
        // position.
        const string theirs = "5|0|3|0|0|1|0|1|0";

        // Put writes as actor 2 and runs 0.1 s, so each check below sees the plugin's reaction.
        Put("rkb.anchor.2", theirs);
        Assert.Equal("Velvinex Anchor 2", Anchor().name);
        Near(new Vector3(5f, 0f, 3f), Anchor().transform.position);
        Assert.Contains("Velvinex Rope rkb.link.-1000002.2", Ropes());
        // A remote anchor draws its rope but never lights the local hook indicator.
        Assert.False(HudPart("Velvinex Hook Indicator").activeInHierarchy);

        // Writing null deletes the key, and the anchor and rope go with it.
        Put("rkb.anchor.2", null);
        Assert.Null(Anchor());
        Assert.Empty(Ropes());

        Put("rkb.anchor.2", theirs);
        // A three-field payload cannot be read, so the shown anchor is removed; rkb.anchor.3
        // belongs to no player in the room and shows nothing either.
        Put("rkb.anchor.2", "5|0|3");
        Put("rkb.anchor.3", theirs);
        Assert.Null(Anchor());
        Assert.Empty(Ropes());

        Put("rkb.anchor.2", theirs);
        // When actor 2 leaves, its anchor and rope go and its key is deleted from the room.
        PhotonHost.RemovePlayer(2);
        Session.Run(0.1f);
        Assert.Null(Anchor());
        Assert.Empty(Ropes());
        Assert.False(RoomProperties.ContainsKey("rkb.anchor.2"));
    }

    // ---- sounds ----

    [Fact]
    public void TieAndUntieClickWhereTheRopeIs()
    {
        // The teammate is 2 m ahead; both clicks are expected at the midpoint of the two centres.
        Character mate = AddTeammate(2, new Vector3(0f, 0f, 2f));
        Vector3 middle = (Local.Center + mate.Center) / 2f;
        LookAt(mate.Center);
        // Clearing the recorded list lets Assert.Single and index 1 refer only to this test's
        // clicks.
        Sounds().Clear();

        Hold(LinkKey, 1.2f);
        SFX_Player.Played tie = Assert.Single(Sounds());
        Assert.Equal("carabiner_lock", tie.Clip.name);
        Near(middle, tie.Position);
        // The tie click plays at SoundVolume, 0.5 before it is changed below, with its pitch
        // jittered between 0.91 and 1.09.
        Assert.Equal(0.5f, tie.Volume, 3);
        Assert.InRange(tie.Pitch, 0.91f, 1.09f);

        Setting<float>("Visual", "SoundVolume").Value = 0.8f;
        // The longer hold unties; the SoundVolume change applies at once to this next click.
        Hold(LinkKey, 1.7f);
        SFX_Player.Played untie = Sounds()[1];
        Assert.Equal(2, Sounds().Count);
        Assert.Equal("carabiner_unlock", untie.Clip.name);
        Near(middle, untie.Position);
        Assert.Equal(0.8f, untie.Volume, 3);
    }

    [Fact]
    public void AnchorLinksClickAtTheHookLowerAndQuieter()
    {
        Sounds().Clear();
        PlaceAnchor();
        Vector3 hook = Anchor().transform.position + HookAbovePlacement;
        SFX_Player.Played placed = Assert.Single(Sounds());
        Assert.Equal("carabiner_lock", placed.Clip.name);
        Near(hook, placed.Position);
        // Anchor clicks play at 0.6 of SoundVolume, 0.5 × 0.6 = 0.3, and in a lower pitch band of
        // 0.79 to 0.97.
        Assert.Equal(0.5f * 0.6f, placed.Volume, 3);
        Assert.InRange(placed.Pitch, 0.79f, 0.97f);

        // A tap of the anchor key drops the anchor and gives an unlock click at the same hook
        // point.
        Tap(AnchorKey);
        Assert.Equal(2, Sounds().Count);
        Assert.Equal("carabiner_unlock", Sounds()[1].Clip.name);
        Near(hook, Sounds()[1].Position);
    }

    // ---- debug tools ----

    [Fact]
    public void DummyKeyPlacesATieableDummyRopesPushAndTheOverlayReports()
    {
        LookAt(Local.Center + new Vector3(0f, 5f, 1f)); // aimed at the sky nothing is placed
        Tap(DummyKey);
        // No Rigidbody exists in the scene yet, so none found means nothing was spawned.
        Assert.Null(Object.FindObjectOfType<Rigidbody>());

        Vector3 spot = new Vector3(1.5f, 0f, 2f);
        LookAt(spot);
        Tap(DummyKey);
        Rigidbody dummy = Object.FindObjectOfType<Rigidbody>();
        Assert.Equal("Velvinex Test Dummy", dummy.name);
        // The dummy body is placed 0.8 m above the aimed ground point.
        Near(spot + Vector3.up * 0.8f, dummy.position);
        // With ShowDebugOverlay still off, no overlay box is drawn.
        Assert.DoesNotContain(GUIHost.Drawn, item => item.Kind == "Box");

        LookAt(dummy.position);
        Hold(LinkKey, 1.2f);
        // The dummy ties with the link key like a player; its rope key has -1000000 as first id.
        Assert.Contains("Velvinex Rope rkb.link.-1000000.1", Ropes());

        Setting<bool>("Visual", "ShowDebugOverlay").Value = true;
        Session.Run(0.1f);
        Assert.Contains(GUIHost.Drawn, item => item.Kind == "Box");
        // The first overlay label starts with the local line for actor 1, and some drawn text
        // names the dummy rope's link key in brackets.
        Assert.StartsWith("ТЫ  actor 1", GUIHost.Drawn.First(item => item.Kind == "Label").Text);
        Assert.Contains(GUIHost.Drawn, item => item.Text.Contains("(rkb.link.-1000000.1)"));

        // Walked off beyond the rope's length, the rope pulls the dummy after the player.
        Local.transform.position = new Vector3(0f, 0f, -22f);
        Session.Run(0.3f);
        // A z velocity below -1 shows the dummy is being dragged toward the player.
        Assert.True(dummy.linearVelocity.z < -1f);

        // A second tap removes the dummy and its rope; == null again uses Unity's destroyed-object
        // check.
        Tap(DummyKey);
        Assert.True(dummy == null);
        Assert.Empty(Ropes());
    }

    /// <summary>
    /// Aims at Ground and holds the anchor key 0.2 s, so one press and release run the whole
    /// placing cycle.
    /// </summary>
    private void PlaceAnchor()
    {
        LookAt(Ground);
        Hold(AnchorKey, 0.2f);
    }

    /// <summary>
    /// Writes one room property as actor 2 and runs 0.1 s; a null payload deletes the key under
    /// Photon's property rules.
    /// </summary>
    private void Put(string key, string payload)
    {
        PhotonHost.SetRoomPropertiesAs(2, new Hashtable { { key, payload } });
        Session.Run(0.1f);
    }

    /// <summary>
    /// Returns null when no active anchor or ghost exists, which the Assert.Null checks rely on.
    /// </summary>
    private static RopeAnchor Anchor() => Object.FindObjectOfType<RopeAnchor>();

    private static List<SFX_Player.Played> Sounds() => SFX_Player.instance.played;

    /// <summary>
    /// Collects the names of every rope under the plugin's driver, nested ones included.
    /// </summary>
    private static List<string> Ropes() =>
        Object.FindObjectOfType<PelrirexDriver>().GetComponentsInChildren<RopeInteractible>().Select(rope => rope.name).ToList();

    /// <summary>
    /// The true argument includes inactive children so hidden HUD parts are still found; Single
    /// throws if the name is missing or repeated.
    /// </summary>
    private static GameObject HudPart(string name) =>
        Object.FindObjectOfType<GUIManager>().GetComponentsInChildren<Transform>(true).Single(part => part.name == name).gameObject;

    /// <summary>
    /// Allows 5 cm of error and puts both vectors in the failure message.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 0.05f, $"expected {expected}, got {actual}");
}
