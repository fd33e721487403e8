using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using VelvinexHost;
using Xunit;

namespace Velvinex.Tests.Jobs;

/// <summary>
/// Reeling the held rope, the rope's forces on the local player and the dummy, and the rescue while a
/// teammate pulls. The teammates tie and hold through the room as their clients do.
/// </summary>
public sealed class ReelAndForceTests : PlayTest
{
    private const string Pull = "<Keyboard>/r";
    private const string Unwind = "<Keyboard>/f";
    private const string ScrollIn = "<Mouse>/scroll/down";
    private const string ScrollOut = "<Mouse>/scroll/up";
    private const string Link = "rkb.link.1.2";
    private const string OwnEnd = "rkb.end.1.2.1";
    private const string MateEnd = "rkb.end.1.2.2";

    /// <summary>A teammate at the point ties to the local player; its own end held with that reel when given.</summary>
    private Character TiedTeammate(Vector3 at, float? mateReel = null)
    {
        Character mate = AddTeammate(2, at);
        Hashtable tie = new Hashtable { { Link, "1|1|77|2|1" } };
        if (mateReel.HasValue) tie[MateEnd] = "1|77|1|" + mateReel.Value.ToString(CultureInfo.InvariantCulture);
        PhotonHost.SetRoomPropertiesAs(2, tie);
        Session.Run(0.2f);
        return mate;
    }

    /// <summary>Aims a metre along the own rope toward the partner and presses the interact key.</summary>
    private void GrabRopeTo(Character mate)
    {
        LookAt(Local.Center + (mate.Center - Local.Center).normalized);
        Tap(InteractKey);
        Assert.Equal("1|77|1|0", RoomProperties[OwnEnd]);
    }

    private static float OwnReel => float.Parse(((string)RoomProperties[OwnEnd]).Split('|')[3], CultureInfo.InvariantCulture);

    private float Speed => Local.data.avarageVelocity.magnitude;

    // ---- reel ----

    [Fact]
    public void ReelPullScrollAndUnwindMoveTheHeldEndPublishedAtMostTenTimesASecond()
    {
        GrabRopeTo(TiedTeammate(new Vector3(3f, 0f, 0f)));

        InputHost.Press(Pull);
        int publishes = 0;
        object last = RoomProperties[OwnEnd];
        for (int frame = 0; frame < HostSession.FramesPerSecond; frame++)
        {
            Session.Run(HostSession.FrameTime);
            if (!Equals(RoomProperties[OwnEnd], last)) publishes++;
            last = RoomProperties[OwnEnd];
        }
        InputHost.Release(Pull);
        Assert.InRange(publishes, 5, 10);
        float pulled = OwnReel;
        Assert.True(pulled > 0.3f, "pulled " + pulled);

        Hold(ScrollIn, 0.5f);
        Assert.True(OwnReel > pulled, "scrolled " + OwnReel);
        Hold(Unwind, 3f);
        Assert.Equal(0f, OwnReel);
    }

    /// <summary>Reel gained in a second of pulling a taut rope (the slack pull is the job test's): slowed by the
    /// arm strength and paid in stamina, eased by a bracing helper on the same partner; none without stamina.</summary>
    [Theory]
    [InlineData(false, 1f, 0.03f, 0.15f, true)]
    [InlineData(true, 1f, 0.16f, 0.4f, true)]
    [InlineData(false, 0f, 0f, 0f, false)]
    public void ReelUnderLoadFollowsArmStrengthStaminaAndTeamPull(bool helper, float stamina, float minReel,
        float maxReel, bool spends)
    {
        Character mate = TiedTeammate(new Vector3(25f, 0f, 0f));
        if (helper)
        {
            AddTeammate(3, new Vector3(27f, 0f, 0f));
            PhotonHost.SetRoomPropertiesAs(3, new Hashtable { { "rkb.link.2.3", "1|1|88|3|1" }, { "rkb.end.2.3.3", "1|88|1|0" } });
        }
        GrabRopeTo(mate);
        Local.data.currentStamina = stamina;

        Hold(Pull, 1f);

        Assert.InRange(OwnReel, minReel, maxReel);
        Assert.Equal(spends, Local.data.currentStamina < stamina);
    }

    /// <summary>A rope whose partner is no longer found carries no load: it reels as a slack one, for no stamina
    /// (away from the world's origin, which the missing end is not taken for).</summary>
    [Fact]
    public void ReelOfARopeToAPartnerNotFoundIsSlack()
    {
        Local.transform.position = new Vector3(0f, 0f, 25f);
        Character mate = TiedTeammate(new Vector3(3f, 0f, 25f));
        GrabRopeTo(mate);
        Object.Destroy(mate.gameObject);
        Local.data.currentStamina = 1f;

        Hold(Pull, 1f);

        Assert.True(OwnReel > 0.3f, "pulled " + OwnReel);
        Assert.Equal(1f, Local.data.currentStamina);
    }

    [Fact]
    public void ReelStopsAtTheShortestRopeAndAtNoReel()
    {
        Setting<float>("Rope", "MinLength").Value = 19f;
        GrabRopeTo(TiedTeammate(new Vector3(3f, 0f, 0f)));

        Hold(ScrollIn, 2f);
        Assert.Equal(1f, OwnReel, 4);
        Hold(ScrollOut, 2f);
        Assert.Equal(0f, OwnReel);
    }

    // ---- rope forces ----

    [Fact]
    public void ForcesATautRopePullsTheCharacterTowardThePartner()
    {
        TiedTeammate(new Vector3(25f, 0f, 0f));

        Session.Run(0.5f);

        Assert.True(Local.transform.position.x > 0.5f, "moved to " + Local.transform.position);
        Assert.Equal(0f, Local.transform.position.z, 2);
        Assert.StartsWith("1|1|", (string)RoomProperties[Link]);
    }

    /// <summary>Capped at MaxPull; holding and bracing resists some of it, a bracing partner holding the other end
    /// more.</summary>
    [Fact]
    public void ForcesAreCappedAndLessWithBracingPartners()
    {
        Character mate = TiedTeammate(new Vector3(29f, 0f, 0f));
        Session.Run(0.5f);
        float free = Speed;
        Assert.InRange(free, 0.5f, Setting<float>("Forces", "MaxPull").Value * 0.7f);

        GrabRopeTo(mate);
        Session.Run(0.5f);
        float braced = Speed;
        PhotonHost.SetRoomPropertiesAs(2, new Hashtable { { MateEnd, "1|77|1|0" } });
        Session.Run(0.5f);
        float chained = Speed;

        Assert.True(free > braced && braced > chained && chained > 0f, $"{free} {braced} {chained}");
    }

    [Fact]
    public void ForcesSnapARopeBeyondSnapDistanceButNotToAPartnerNotFound()
    {
        TiedTeammate(new Vector3(35f, 0f, 0f));
        PhotonHost.AddPlayer(3, "Player3");
        PhotonHost.SetRoomPropertiesAs(3, new Hashtable { { "rkb.link.1.3", "1|1|99|3|1" } });
        Session.Run(0.5f);

        Assert.StartsWith("1|0|", (string)RoomProperties[Link]);
        Assert.StartsWith("1|1|", (string)RoomProperties["rkb.link.1.3"]);
        Assert.Equal(Vector3.zero, Local.transform.position);
    }

    /// <summary>Dangling at rest on the rope, the pull holds the weight: at or above SupportLoadThreshold the airtime
    /// is capped and the player doesn't fall; below it the airtime runs on into a fall.</summary>
    [Theory]
    [InlineData(5f, false)]
    [InlineData(50f, true)]
    public void ForcesCapTheAirtimeWhileTheRopeHoldsThePlayerUp(float threshold, bool falls)
    {
        Setting<float>("Recovery", "SupportLoadThreshold").Value = threshold;
        Local.transform.position = new Vector3(0f, 4.9f, 0f);
        TiedTeammate(new Vector3(0f, 25f, 0f));

        Session.Run(3f);

        Assert.False(Local.data.isGrounded);
        Assert.Equal(falls, Local.data.fallSeconds > 0f);
        Assert.Equal(falls, Local.data.sinceGrounded > 2f * Setting<float>("Recovery", "HangAirTimeCap").Value);
    }

    /// <summary>Out of stamina on a wall, the grip gives after a while unless a partner holds the rope.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ForcesBelayAClimberOutOfStaminaWhileThePartnerHolds(bool partnerHolds)
    {
        TiedTeammate(new Vector3(3f, 0f, 0f), partnerHolds ? 0f : null);
        Local.data.isClimbing = Local.data.isClimbingAnything = true;
        Local.data.currentStamina = 0f;

        Session.Run(4f);

        Assert.Equal(partnerHolds, Local.data.isClimbing);
    }

    /// <summary>Stuck under a ledge on a short rope held from the top, the mantle pushes the player up onto it.</summary>
    [Theory]
    [InlineData(15f, true)]
    [InlineData(0f, false)]
    public void ForcesMantleAStuckPlayerOntoTheLedge(float mantlePush, bool climbs)
    {
        GameObject ledge = new GameObject("Ledge") { layer = LayerMask.NameToLayer("Terrain") };
        BoxCollider box = ledge.AddComponent<BoxCollider>();
        box.center = new Vector3(3f, 1f, 0f);
        box.size = new Vector3(4f, 2f, 4f);
        Setting<float>("Forces", "MaxPull").Value = 5f;
        Setting<float>("Assist", "MantlePush").Value = mantlePush;
        TiedTeammate(new Vector3(1.2f, 2f, 0f), 18f);

        Session.Run(3f);

        Assert.Equal(climbs, Local.transform.position.y > 1.9f);
        Assert.True(Local.data.isGrounded);
    }

    // ---- rescue ----

    /// <summary>Stuck, electrified and bleeding, with a teammate tied at the distance, holding its end or not.</summary>
    private CharacterAfflictions AfflictedAndTied(float distance, bool mateHolds)
    {
        Local.data.isStuck = true;
        CharacterAfflictions afflictions = Local.refs.afflictions;
        afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Electrified] = 3f;
        afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Bleeding] = 0.5f;
        TiedTeammate(new Vector3(distance, 0f, 0f), mateHolds ? 0f : null);
        return afflictions;
    }

    [Fact]
    public void RescueAPullingTeammateUnsticksAndEasesElectrifiedAndBleeding()
    {
        CharacterAfflictions afflictions = AfflictedAndTied(25f, true);

        Assert.False(Local.data.isStuck);
        float electrified = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Electrified);
        Assert.InRange(electrified, 2.5f, 2.99f);
        Assert.InRange(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Bleeding), 0.01f, 0.49f);

        // At most one unit a second while the rope is taut: a second later Bleeding is gone.
        Session.Run(1f);
        Assert.InRange(electrified - afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Electrified), 0.5f, 1.001f);
        Assert.Equal(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Bleeding));
    }

    /// <summary>A teammate not holding its end, a slack rope or the option off free nothing.</summary>
    [Theory]
    [InlineData(25f, false, true)]
    [InlineData(3f, true, true)]
    [InlineData(25f, true, false)]
    public void RescueNeedsATautRopeHeldByTheTeammateAndTheOption(float distance, bool mateHolds, bool enabled)
    {
        Setting<bool>("Recovery", "FreeWhenPulled").Value = enabled;

        CharacterAfflictions afflictions = AfflictedAndTied(distance, mateHolds);

        Assert.True(Local.data.isStuck);
        Assert.Equal(3f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Electrified));
        Assert.Equal(0.5f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Bleeding));
    }
}
