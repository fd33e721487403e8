using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using VelvinexHost;
using Xunit;

namespace Velvinex.Tests.Jobs;

/// <summary>Hang recovery, knockdown, auto hand-up, the steadied and lagging camera.</summary>
public sealed class RecoveryTests : PlayTest
{
    private const string Link = "rkb.link.1.2";
    private const string OwnEnd = "rkb.end.1.2.1";
    private const string Held = "1|77|1|0";

    private Transform Cam => MainCamera.instance.transform;
    private Vector3 Eyes => Local.Center + Vector3.up * 0.5f;
    private float KickLeft => Vector3.Angle(Cam.forward, Local.data.lookDirection);

    /// <summary>The teammate's client ties the pair (tie id 77) in the room.</summary>
    private static void TieFromMate() => PhotonHost.SetRoomPropertiesAs(2, new Hashtable { { Link, "1|1|77|2|1" } });

    /// <summary>The teammate's client publishes that it holds its end of the rope.</summary>
    private static void MateHoldsRope() => PhotonHost.SetRoomPropertiesAs(2, new Hashtable { { "rkb.end.1.2.2", Held } });

    /// <summary>
    /// The teammate stands on a ledge 20.1 m above; the local character has fallen off at 5 m and dangles on the
    /// rope, taut at the default 20 m (mate at 15 m: the rope stays slack).
    /// </summary>
    private Character Dangle(float mateHeight = 25.1f)
    {
        var mate = AddTeammate(2, new Vector3(0f, mateHeight, 0f));
        TieFromMate();
        Local.transform.position = new Vector3(0f, 5f, 0f);
        Session.Run(0.1f);
        Local.Fall(10f, 0f);
        return mate;
    }

    /// <summary>Tied to a teammate on the ground ahead; grabs the rope lying between them with the interact key.</summary>
    private Character TiedAndHolding(float distance)
    {
        var mate = AddTeammate(2, new Vector3(0f, 0f, distance));
        TieFromMate();
        Session.Run(0.2f);
        LookAt(new Vector3(0f, 0.03f, distance / 2f));
        Tap(InteractKey);
        Assert.Equal(Held, RoomProperties[OwnEnd]);
        return mate;
    }

    /// <summary>The teammate runs straight away at the speed; true when the local character fell meanwhile.</summary>
    private bool LocalFallsWhileMateRuns(Character mate, float speed)
    {
        for (int frame = 0; frame < 180; frame++)
        {
            mate.transform.position += new Vector3(0f, 0f, speed / HostSession.FramesPerSecond);
            Session.Run(HostSession.FrameTime);
            if (Local.data.fallSeconds > 0f) return true;
        }
        return false;
    }

    // ---- one test per job ----

    [Fact]
    public void HangingOnTautRope_StandsUpAfterHangSeconds_AtOnceWhenHeld()
    {
        Setting<float>("Recovery", "HangRecoverySeconds").Value = 1f;
        Dangle();
        Session.Run(0.8f);
        Assert.True(Local.data.fallSeconds > 8f);
        Session.Run(0.4f);
        Assert.Equal(0f, Local.data.fallSeconds);

        Local.Fall(10f, 0f);
        Session.Run(0.1f);
        Assert.True(Local.data.fallSeconds > 9f);
        MateHoldsRope();
        Session.Run(0.1f);
        Assert.Equal(0f, Local.data.fallSeconds);
    }

    [Fact]
    public void YankFasterThanKnockdownSpeed_KnocksLocalDown()
    {
        var mate = AddTeammate(2, new Vector3(0f, 0f, 2.5f));
        TieFromMate();
        Session.Run(0.2f);
        Assert.True(LocalFallsWhileMateRuns(mate, 10f));
        Assert.Equal(Setting<float>("Forces", "KnockdownSeconds").Value, Local.data.fallSeconds, 0.2f);
        Assert.Equal(0f, mate.data.fallSeconds);
    }

    [Fact]
    public void ReelingInFallenTeammateInReach_LetsGoAndHelpsUp()
    {
        var mate = TiedAndHolding(2.5f);
        mate.Fall(5f, 0f);
        LookAt(mate.Center);
        Hold("<Keyboard>/r", 0.3f);
        Assert.Equal(0f, mate.data.fallSeconds);
        Assert.Equal("1|77|0|0", RoomProperties[OwnEnd]);
    }

    [Fact]
    public void Tied_CameraSteadiedWhileHanging_LagsAndCatchesUp()
    {
        var mate = Dangle();
        GamefeelHandler.instance.rotation = new Vector3(20f, 0f, 0f);
        Session.Run(0.05f);
        Assert.True(KickLeft < 0.1f);
        mate.transform.position += Vector3.up * 2f;
        Session.Run(0.15f);
        Assert.True(Eyes.y - Cam.position.y > 0.1f);
        Session.Run(5f);
        Assert.True((Eyes - Cam.position).magnitude < 0.01f); // caught up
    }

    // ---- rules and error paths ----

    /// <summary>
    /// No recovery: HangRecoverySeconds 0 turns the timer off; a slack rope (falling, then lying fallen) starts no
    /// timer; a held rope helps at once only with RecoverWhenHeld.
    /// </summary>
    [Theory]
    [InlineData(0f, true, false, 25.1f)]
    [InlineData(0.2f, true, false, 15f)]
    [InlineData(4f, false, true, 25.1f)]
    public void HangRecovery_Withheld(float hangSeconds, bool whenHeld, bool held, float mateHeight)
    {
        Setting<float>("Recovery", "HangRecoverySeconds").Value = hangSeconds;
        Setting<bool>("Recovery", "RecoverWhenHeld").Value = whenHeld;
        Dangle(mateHeight);
        if (held) MateHoldsRope();
        Session.Run(1.5f);
        Assert.True(Local.data.fallSeconds > 7f);
    }

    /// <summary>No knockdown for the player holding the rope, below KnockdownSpeed, or with EnableKnockdown off.</summary>
    [Theory]
    [InlineData(10f, true, true)]
    [InlineData(5f, false, true)]
    [InlineData(10f, false, false)]
    public void Knockdown_Spared(float speed, bool holding, bool enabled)
    {
        Setting<bool>("Forces", "EnableKnockdown").Value = enabled;
        Character mate;
        if (holding) mate = TiedAndHolding(2.5f);
        else
        {
            mate = AddTeammate(2, new Vector3(0f, 0f, 2.5f));
            TieFromMate();
            Session.Run(0.2f);
        }
        Assert.False(LocalFallsWhileMateRuns(mate, speed));
    }

    /// <summary>No hand-up with AutoHandUp off, for a teammate on their feet, or beyond reach: the rope stays held.</summary>
    [Theory]
    [InlineData(2.5f, false, true)]
    [InlineData(2.5f, true, false)]
    [InlineData(3.8f, true, true)]
    public void AutoHandUp_NotStarted(float distance, bool enabled, bool mateFallen)
    {
        Setting<bool>("Recovery", "AutoHandUp").Value = enabled;
        var mate = TiedAndHolding(distance);
        if (mateFallen) mate.Fall(5f, 0f);
        LookAt(mate.Center);
        Hold("<Keyboard>/r", 0.3f);
        Assert.StartsWith("1|77|1|", (string)RoomProperties[OwnEnd]);
        Assert.Equal(mateFallen, mate.data.fallSeconds > 0f);
    }

    /// <summary>TargetCanBeHelped: a tied partner reaching for the helpless local character helps it up; others can't.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TargetCanBeHelped_TiedPartnerHelpsHelplessLocal(bool tied)
    {
        var mate = AddTeammate(2, new Vector3(0f, 0f, 2f));
        if (tied) TieFromMate();
        Session.Run(0.2f);
        Local.Fall(5f, 0f);
        Session.Run(0.1f);
        mate.data.lookDirection = (Local.Center - mate.Center).normalized;
        mate.data.sincePressReach = 0f;
        Session.Run(0.1f);
        Assert.Equal(tied, Local.data.fallSeconds == 0f);
    }

    /// <summary>
    /// The game's camera is left alone with StableCamera off, and while tied but not hanging (slack rope): the
    /// screen kick stays and the camera sits at the eyes.
    /// </summary>
    [Theory]
    [InlineData(false, 25.1f)]
    [InlineData(true, 15f)]
    public void Camera_LeftToGame(bool stable, float mateHeight)
    {
        Setting<bool>("Visual", "StableCamera").Value = stable;
        var mate = Dangle(mateHeight);
        GamefeelHandler.instance.rotation = new Vector3(20f, 0f, 0f);
        Session.Run(0.05f);
        Assert.True(KickLeft > 5f);
        mate.transform.position += Vector3.up * 2f;
        Session.Run(0.15f);
        Assert.Equal(Eyes, Cam.position);
    }
}
