/*
 * Checks what the plugin draws and shows: rope tubes and their palette colours, the spool prop and
 * hand pose while a rope is held, HUD prompts and the length gauge, carabiner badges in the player
 * list, and the config window. Each test ties or grabs with the inputs a player would use. It then
 * reads the resulting meshes, materials, animator and IK values, HUD objects, and the
 * immediate-mode GUI items recorded by GUIHost. Rope geometry is read as rings of six vertices in
 * world space. Colours are compared by hue, so a change of saturation from the tint setting does
 * not fail a palette check.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Velvinex.Plugin;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Visual;
using VelvinexHost;
using Xunit;
using Object = UnityEngine.Object;

namespace Velvinex.Tests.Jobs;

/// <summary>Rope rendering, spool props and poses, the HUD, player list badges and the config window.</summary>
public sealed class ViewTests : PlayTest
{
    private const string PullKey = "<Keyboard>/r";
    private const string WindowKey = "<Keyboard>/f7";
    /// <summary>
    /// The window's button captions, which GUIHost.Click matches exactly.
    /// </summary>
    private const string Apply = "Применить", Reset = "Сбросить", Close = "Закрыть";
    /// <summary>
    /// Hash of the animator's Idle float, which is 0 before a grab and after release.
    /// </summary>
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    private static Transform Driver => Object.FindObjectOfType<PelrirexDriver>().transform;
    private static Transform Hud => GUIManager.instance.transform;

    /// <summary>
    /// Searches direct children only and returns null when none matches.
    /// </summary>
    private static Transform Child(Transform parent, string name) =>
        parent.Cast<Transform>().FirstOrDefault(t => t.name == name);

    private static float Dist(Vector3 a, Vector3 b) => (a - b).magnitude;

    /// <summary>
    /// Ties, then runs 0.3 s so the rope mesh is built before any check.
    /// </summary>
    private Character TieAndSettle(int actor, Vector3 position)
    {
        Character mate = TieTo(actor, position);
        Session.Run(0.3f);
        return mate;
    }

    /// <summary>
    /// The null-conditional gives null for an untied pair instead of throwing.
    /// </summary>
    private static MeshRenderer Rope(int a, int b) =>
        Child(Driver, $"Velvinex Rope rkb.link.{a}.{b}")?.GetComponent<MeshRenderer>();

    /// <summary>
    /// Mesh vertices converted to world positions through the rope's transform.
    /// </summary>
    private static Vector3[] Vertices(MeshRenderer rope) =>
        rope.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => rope.transform.TransformPoint(v)).ToArray();

    /// <summary>Centre of the tube's ring (six sides) at the index; negative counts from the end.</summary>
    private static Vector3 Ring(MeshRenderer rope, int index)
    {
        Vector3[] v = Vertices(rope);
        // With 60 vertices there are 10 rings, so an index of -1 picks ring 9.
        int ring = index >= 0 ? index : v.Length / 6 + index;
        // Averages vertices 6·ring to 6·ring + 5, giving the centre of that ring.
        return v.Skip(ring * 6).Take(6).Aggregate(Vector3.zero, (s, p) => s + p) / 6f;
    }

    /// <summary>Looks at the middle of the rope and presses the game's interact key on it.</summary>
    private void Grab(MeshRenderer rope)
    {
        // Length / 12 is half the ring count, which is the middle ring of the tube.
        LookAt(Ring(rope, Vertices(rope).Length / 12));
        Session.Run(HostSession.FrameTime);
        Tap(InteractKey);
        Session.Run(0.2f);
    }

    /// <summary>
    /// RGBToHSV gives no meaningful hue at near-zero saturation, so white and greys all map to -1
    /// and compare equal.
    /// </summary>
    private static float Hue(Color color)
    {
        Color.RGBToHSV(color, out float hue, out float saturation, out _);
        return saturation < 0.01f ? -1f : hue;
    }

    /// <summary>
    /// Compares hue only, to two decimals, so a lighter or darker tint of the palette slot still
    /// passes.
    /// </summary>
    private static void AssertPalette(int slot, Color color) =>
        Assert.Equal(Hue(PelrirexColors.LinkPalette[slot]), Hue(color), 2);

    private static Color RopeColor(MeshRenderer rope) => rope.sharedMaterial.GetColor("_BaseColor");

    /// <summary>
    /// Midpoint of the two hands, where a held spool is expected.
    /// </summary>
    private static Vector3 Hands(Character c) =>
        (c.GetBodypart(BodypartType.Hand_R).transform.position + c.GetBodypart(BodypartType.Hand_L).transform.position) / 2f;

    /// <summary>
    /// Null while no spool prop exists under the driver.
    /// </summary>
    private static GameObject Spool => Driver.Cast<Transform>().FirstOrDefault(t => t.name == "Velvinex Spool")?.gameObject;

    /// <summary>
    /// Returns a prompt's root object with the texts of its Key and Action children.
    /// </summary>
    private static (GameObject root, string key, string text) Prompt(string name)
    {
        Transform prompt = Child(Hud, name);
        return (prompt.gameObject, Child(prompt, "Key").GetComponent<TMP_Text>().text, Child(prompt, "Action").GetComponent<TMP_Text>().text);
    }

    /// <summary>
    /// Maps the enabled Carabiner images on the actor's player-list row to palette indexes; IndexOf
    /// uses exact colour equality and gives -1 for a colour outside the palette.
    /// </summary>
    private static int[] Badges(int actor) => Object.FindObjectOfType<AudioLevels>().sliders
        .Single(s => s.player != null && s.player.ActorNumber == actor)
        .GetComponentsInChildren<Image>().Where(i => i.name == "Carabiner" && i.enabled)
        .Select(i => System.Array.IndexOf(PelrirexColors.LinkPalette, i.color)).ToArray();

    /// <summary>
    /// Text of every drawn text field in draw order; index 0 is LinkAimAngle in the config tests.
    /// </summary>
    private static string[] Fields => GUIHost.Drawn.Where(d => d.Kind == "TextField").Select(d => d.Text).ToArray();

    /// <summary>
    /// Both GUI helpers run two frames after the action before the caller checks.
    /// </summary>
    private void Click(string button)
    {
        GUIHost.Click(button);
        Session.Run(2 * HostSession.FrameTime);
    }

    private void Type(int field, string text)
    {
        GUIHost.Type(field, text);
        Session.Run(2 * HostSession.FrameTime);
    }

    // ---- 14. Rendering

    [Fact]
    public void Rendering_TiedPairGetsASaggingTubeBetweenThem_InItsTeamColour()
    {
        Character mate = TieAndSettle(2, new Vector3(0f, 0f, 3f));

        MeshRenderer rope = Rope(1, 2);
        Assert.NotNull(rope);
        Assert.True(rope.enabled);
        // The tube starts at the local centre and ends at the mate's, each within 5 cm.
        Assert.True(Dist(Local.Center, Ring(rope, 0)) < 0.05f);
        Assert.True(Dist(mate.Center, Ring(rope, -1)) < 0.05f);
        // A lowest vertex more than half a metre below the centre shows that the rope sags.
        Assert.True(Vertices(rope).Min(v => v.y) < Local.Center.y - 0.5f);
        Assert.NotEmpty(rope.GetComponent<MeshFilter>().sharedMesh.triangles);
        // The first tie takes palette slot 0.
        AssertPalette(0, RopeColor(rope));
    }

    [Fact]
    public void Rendering_PaletteSlotsAreUniqueAndFreedOnUntie_ANewTintReachesAReusedSlot_TintZeroKeepsTheMaterial()
    {
        Character two = TieAndSettle(2, new Vector3(0f, 0f, 3f));
        TieAndSettle(3, new Vector3(3f, 0f, 0f));
        AssertPalette(0, RopeColor(Rope(1, 2)));
        AssertPalette(1, RopeColor(Rope(1, 3)));

        // Untying 1.2 frees slot 0, which actor 4's new rope then reuses while 1.3 keeps slot 1.
        LookAt(two.Center);
        Hold(LinkKey, Setting<float>("Rope", "UntieHoldSeconds").Value + 0.1f);
        Assert.Null(Rope(1, 2));
        Character four = TieAndSettle(4, new Vector3(-3f, 0f, 0f));
        AssertPalette(0, RopeColor(Rope(1, 4)));

        LookAt(four.Center);
        Hold(LinkKey, Setting<float>("Rope", "UntieHoldSeconds").Value + 0.1f);
        // With RopeColor at 1, a newly tied rope gets the full saturation of palette slot 0.
        Setting<float>("Visual", "RopeColor").Value = 1f;
        TieAndSettle(5, new Vector3(0f, 0f, -3f));
        Color.RGBToHSV(PelrirexColors.LinkPalette[0], out _, out float full, out _);
        Color.RGBToHSV(RopeColor(Rope(1, 5)), out _, out float tinted, out _);
        Assert.Equal(full, tinted, 2);

        // RopeColor at 0 leaves the rope white on the game's Scouts/Rope shader.
        Setting<float>("Visual", "RopeColor").Value = 0f;
        TieAndSettle(6, new Vector3(2f, 0f, -2f));
        Assert.Equal(Color.white, RopeColor(Rope(1, 6)));
        Assert.Equal("Scouts/Rope", Rope(1, 6).sharedMaterial.shader.name);
    }

    [Fact]
    public void Rendering_PastThePaletteSlotsRepeatFromTheFirst()
    {
        // Thirteen teammates stand at x from -6 to 6; each link is written by the teammate itself,
        // with its actor as the tie id.
        for (int actor = 2; actor <= 14; actor++)
        {
            AddTeammate(actor, new Vector3(actor - 8f, 0f, 3f));
            PhotonHost.SetRoomPropertiesAs(actor, new Hashtable { { "rkb.link.1." + actor, "1|1|" + actor + "|2|1" } });
            Session.Run(HostSession.FrameTime);
        }

        // The local row shows one badge per link: ten palette slots, then 0, 1 and 2 again for the
        // 11th to 13th links.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 1, 2 }, Badges(1));
    }

    [Fact]
    public void Rendering_RopeWhoseEndCannotBeFoundHides_AndShowsAgainWithIt()
    {
        Character mate = TieAndSettle(2, new Vector3(0f, 0f, 3f));
        // Destroying the mate's character keeps the link but hides the tube.
        Object.Destroy(mate.gameObject);
        Session.Run(0.1f);
        Assert.False(Rope(1, 2).enabled);

        // A new character for the same Photon player brings the rope back, with its end on that
        // character.
        mate = PelrirexLevel.AddCharacter(PhotonNetwork.CurrentRoom.GetPlayer(2), new Vector3(0f, 0f, 4f));
        Session.Run(0.3f);
        Assert.True(Rope(1, 2).enabled);
        Assert.True(Dist(mate.Center, Ring(Rope(1, 2), -1)) < 0.05f);
    }

    // ---- 15. Spool props and hold poses

    [Fact]
    public void Spool_GrabbedRopeGivesAPosedSpoolInTheHands_ReleaseTakesItAway()
    {
        TieAndSettle(2, new Vector3(0f, 0f, 3f));
        Assert.Null(Spool);
        // Idle is 0 while no rope is held.
        Assert.Equal(0f, Local.refs.animator.GetFloat(IdleHash));

        Grab(Rope(1, 2));
        Assert.NotNull(Spool);
        // The wheel sits at the hands' midpoint within 1 cm, and the prop's rope start meets the
        // tube's first ring.
        Assert.True(Dist(Hands(Local), Child(Spool.transform, "Spool").position) < 0.01f);
        Assert.True(Dist(Spool.GetComponent<SpoolProp>().RopeStart, Ring(Rope(1, 2), 0)) < 0.05f);
        AssertPalette(0, Spool.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"));
        CharacterRefs refs = Local.refs;
        // While holding, the animator uses the game's holding-item idle index, the IK rig is fully
        // weighted, and the right-hand target sits at the spool item's right grip.
        Assert.Equal(Local.GetComponent<CharacterAnimations>().holdingItemIdleIndex, refs.animator.GetFloat(IdleHash));
        Assert.Equal(1f, refs.ikRig.weight);
        // The pose comes from the Item on the RopeSpool component, whose defaultPos places the
        // animation item transform.
        Item spool = Object.FindObjectOfType<RopeSpool>().GetComponent<Item>();
        Assert.Equal(refs.items.GetItemPosRight(spool), refs.IKHandTargetRight.position);

        Assert.Equal(refs.animationLookTransform.TransformPoint(spool.defaultPos), refs.animationItemTransform.position);
        Quaternion wheel = Child(Spool.transform, "Spool").localRotation;
        // Pulling for 0.5 s turns the wheel.
        Hold(PullKey, 0.5f);
        Assert.NotEqual(wheel, Child(Spool.transform, "Spool").localRotation);

        // Releasing removes the prop and returns Idle and the IK weight to 0.
        Tap(InteractKey);
        Session.Run(0.1f);
        Assert.Null(Spool);
        Assert.Equal(0f, refs.animator.GetFloat(IdleHash));
        Assert.Equal(0f, refs.ikRig.weight);
    }

    [Fact]
    public void Spool_TeammateHoldingGetsTheirOwnProp_NotWhileAnItemIsInHand()
    {
        Character mate = TieAndSettle(2, new Vector3(0f, 0f, 3f));
        // The tie id is the third field of the link payload; actor 2's end payload with its held
        // field at 1 puts the rope in that teammate's hands.
        string tieId = ((string)RoomProperties["rkb.link.1.2"]).Split('|')[2];
        PhotonHost.SetRoomPropertiesAs(2, new Hashtable { { "rkb.end.1.2.2", $"1|{tieId}|1|0" } });
        Session.Run(0.2f);

        Assert.NotNull(Spool);
        Assert.True(Dist(Hands(mate), Child(Spool.transform, "Spool").position) < 0.01f);
        // Only the teammate's IK rig is posed; the local rig stays at 0.
        Assert.Equal(1f, mate.refs.ikRig.weight);
        Assert.Equal(0f, Local.refs.ikRig.weight);

        Item item = new GameObject("Torch").AddComponent<Item>();
        mate.refs.items.slots[0] = item;
        // Equipping a torch in slot 0 takes away the teammate's spool prop.
        mate.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(0));
        Session.Run(0.1f);
        Assert.Null(Spool);
    }

    // ---- 16. HUD

    [Fact]
    public void Hud_AimedTeammateShowsCarabinerAndTiePrompt_HoldFillsTheUseItemBar()
    {
        Character mate = AddTeammate(2, new Vector3(0f, 0f, 3f));
        Assert.False(Child(Hud, "Velvinex Carabiner Reticle").gameObject.activeSelf);

        LookAt(mate.Center);
        Session.Run(HostSession.FrameTime);
        Assert.True(Child(Hud, "Velvinex Carabiner Reticle").gameObject.activeSelf);
        // The carabiner reticle replaces the game's default reticle.
        Assert.False(GUIManager.instance.reticleDefault.activeSelf);
        var prompt = Prompt("Velvinex Link Prompt");
        Assert.True(prompt.root.activeSelf);
        // The key appears as a TMP sprite tag, here "g", with the action text "Tie".
        Assert.Equal(("<sprite name=\"g\">", "Tie"), (prompt.key, prompt.text));

        InputHost.Press(LinkKey);
        Session.Run(Setting<float>("Rope", "TieHoldSeconds").Value / 2f);
        Image fill = Object.FindObjectOfType<UI_UseItemProgress>().fill;
        Assert.True(fill.gameObject.activeSelf);
        // Half the tie time fills the game's use-item bar to 0.5, matched to one decimal.
        Assert.Equal(0.5f, fill.fillAmount, 1);
    }

    [Fact]
    public void Hud_HeldRopeShowsPullAndUnwindKeys_PartnerInItsColour_GaugeSizedAndTinted()
    {
        // A mouse binding checks that a key with no sprite is shown as a bracketed label.
        Setting<string>("Keys", "UnwindKey").Value = "<Mouse>/rightButton";
        TieAndSettle(2, new Vector3(0f, 0f, 3f));
        Grab(Rope(1, 2));

        Assert.Equal((true, "<sprite name=\"r\">", "Pull"), Prompt("Velvinex Pull Prompt"));
        Assert.Equal((true, "[Right Button]", "Unwind"), Prompt("Velvinex Unwind Prompt"));
        // The Unwind prompt is laid out to the right of the Pull prompt.
        Assert.True(Child(Hud, "Velvinex Unwind Prompt").position.x > Child(Hud, "Velvinex Pull Prompt").position.x);
        Assert.False(Prompt("Velvinex Link Prompt").root.activeSelf);
        // The game's own interact prompt reads "Release" while the rope is held.
        Assert.Equal("Release", GUIManager.instance.interactPromptText.text);
        TMP_Text partner = Child(Hud, "Velvinex Rope Partner").GetComponent<TMP_Text>();
        Assert.Equal((true, "Player2"), (partner.gameObject.activeSelf, partner.text));
        AssertPalette(0, partner.color);

        UI_Rope gauge = GUIManager.instance.ui_rope;
        Assert.True(gauge.gameObject.activeSelf);
        // The gauge has four segments per metre of MaxLength: 20 m gives 80.
        Assert.Equal(Setting<float>("Rope", "MaxLength").Value * 4f, gauge.segments);
        AssertPalette(0, gauge.rope.color);
        Assert.Equal(Color.white, Child(gauge.transform, "Icon").GetComponent<Image>().color);
        int full = gauge.segments;
        Hold(PullKey, 1f);
        // After a second of pulling, the gauge shows fewer segments, but not none.
        Assert.InRange(gauge.segments, 1, full - 1);

        Tap(InteractKey);
        Session.Run(0.1f);
        Assert.False(gauge.gameObject.activeSelf);
        // Release hides the gauge and returns its rope colour to white.
        Assert.Equal(Color.white, gauge.rope.color);
        Assert.False(Prompt("Velvinex Pull Prompt").root.activeSelf);
    }

    [Fact]
    public void Hud_GamesOwnItemFillWins_ConfigWindowBlocksInputAndTying()
    {
        Character mate = AddTeammate(2, new Vector3(0f, 0f, 3f));
        LookAt(mate.Center);
        Item item = new GameObject("Torch").AddComponent<Item>();
        // An equipped item with progress 0.3 keeps the bar at its own value instead of the tie
        // hold's progress.
        item.progress = 0.3f;
        Local.refs.items.slots[0] = item;
        Local.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(0));
        InputHost.Press(LinkKey);
        Session.Run(Setting<float>("Rope", "TieHoldSeconds").Value / 2f);
        Assert.Equal(0.3f, Object.FindObjectOfType<UI_UseItemProgress>().fill.fillAmount, 3);
        InputHost.Release(LinkKey);
        Local.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);

        // With the window open, input is blocked, the cursor shows, the reticle hides and a full
        // tie hold ties nothing.
        Tap(WindowKey);
        Assert.True(GUIManager.instance.windowBlockingInput);
        Assert.True(GUIManager.instance.windowShowingCursor);
        Assert.False(Child(Hud, "Velvinex Carabiner Reticle").gameObject.activeSelf);
        Hold(LinkKey, Setting<float>("Rope", "TieHoldSeconds").Value + 0.1f);
        Assert.Null(RoomProperties["rkb.link.1.2"]);

        // Closing the window restores input and the reticle.
        Tap(WindowKey);
        Assert.False(GUIManager.instance.windowBlockingInput);
        Assert.True(Child(Hud, "Velvinex Carabiner Reticle").gameObject.activeSelf);
    }

    // ---- 17. Player list badges

    [Fact]
    public void Badges_OneCarabinerPerLinkOnTheLinkedPlayersRows()
    {
        Character two = TieAndSettle(2, new Vector3(0f, 0f, 3f));
        TieAndSettle(3, new Vector3(3f, 0f, 0f));
        AddTeammate(4, new Vector3(-3f, 0f, 0f));
        Session.Run(0.1f);

        Assert.Equal(new[] { 0, 1 }, Badges(1));
        Assert.Equal(new[] { 0 }, Badges(2));
        Assert.Equal(new[] { 1 }, Badges(3));
        Assert.Empty(Badges(4));

        LookAt(two.Center);
        Hold(LinkKey, Setting<float>("Rope", "UntieHoldSeconds").Value + 0.1f);
        Assert.Equal(new[] { 1 }, Badges(1));
        Assert.Empty(Badges(2));
    }

    // ---- 20. Config window

    [Fact]
    public void ConfigWindow_KeyOpens_ApplySavesAndSets_ResetRestores_CloseCloses()
    {
        // Nothing is drawn before the window opens.
        Assert.Empty(GUIHost.Drawn);
        Tap(WindowKey);
        Assert.Contains(GUIHost.Drawn, d => d.Kind == "Window");
        // The first field is LinkAimAngle, showing 15.
        Assert.Equal("15", Fields[0]);

        Type(0, "20");
        Click(Apply);
        Assert.Equal(20f, Setting<float>("Aim", "LinkAimAngle").Value);
        // Apply sets the setting and writes it to velvinex.cfg.
        Assert.Contains("LinkAimAngle = 20", File.ReadAllLines(Path.Combine(Session.ConfigFolder, "velvinex.cfg")));

        Type(0, "33");
        Assert.Equal("33", Fields[0]);
        // Reset returns the fields to the applied 20, not to the typed 33 and not to 15.
        Click(Reset);
        Assert.Equal("20", Fields[0]);
        Assert.Equal(20f, Setting<float>("Aim", "LinkAimAngle").Value);

        Click(Close);
        // Close clears everything drawn, and the window key then toggles the window open and shut.
        Assert.Empty(GUIHost.Drawn);
        Tap(WindowKey);
        Assert.NotEmpty(GUIHost.Drawn);
        Tap(WindowKey);
        Assert.Empty(GUIHost.Drawn);
    }

    [Fact]
    public void ConfigWindow_TogglesAndEnumsApply_BadTextIsRefused_UnappliedEditsDropOnReopen()
    {
        Tap(WindowKey);
        // The first toggle (EnableKnockdown) and the first enum (SegmentMode), then a float field, in one pass.
        GUIHost.Click("");
        GUIHost.Click("Auto");
        // "steep" is not a number, so Apply refuses it: the setting keeps 15 and the field shows
        // 15 again, while the toggle and the enum from the same pass are still applied.
        Type(0, "steep");
        Click(Apply);
        Assert.False(Setting<bool>("Forces", "EnableKnockdown").Value);
        // Clicking "Auto" moved SegmentMode on to Fixed.
        Assert.Equal("Fixed", Setting<Velvinex.Core.Data.SegmentMode>("Segments", "SegmentMode").Value.ToString());
        Assert.Equal(15f, Setting<float>("Aim", "LinkAimAngle").Value);
        Assert.Equal("15", Fields[0]);
        string saved = File.ReadAllText(Path.Combine(Session.ConfigFolder, "velvinex.cfg"));
        Assert.Contains("EnableKnockdown = false", saved);
        Assert.Contains("SegmentMode = Fixed", saved);

        // Hovering the field's label draws the setting's own description.
        GUIHost.Hover("LinkAimAngle");
        Session.Run(2 * HostSession.FrameTime);
        Assert.Contains(GUIHost.Drawn, d => d.Text == Config[new BepInEx.Configuration.ConfigDefinition("Aim", "LinkAimAngle")].Description.Description);
        Type(0, "25");
        // Closing and reopening without Apply drops the typed 25.
        Tap(WindowKey);
        Tap(WindowKey);
        Assert.Equal("15", Fields[0]);
        Assert.Equal(15f, Setting<float>("Aim", "LinkAimAngle").Value);
    }
}
