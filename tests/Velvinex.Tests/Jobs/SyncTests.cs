/*
 * Checks how the plugin keeps links, rope paths, the shared maximum length and build versions in
 * step with a Photon room that other actors write to. Teammates act by writing room or player
 * properties, or by sending events, as their own actor. The local side's reaction is read back
 * from the room, from the ropes under the driver and from the path events it sends. Link payloads
 * take the form "1|tied|tie|writer|1" and end payloads "1|tie|held|reel". Console output is
 * captured from the constructor on, so version warnings in the log can be counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Velvinex.Plugin;
using VelvinexHost;
using Xunit;

namespace Velvinex.Tests.Jobs;

/// <summary>Links, rope paths and builds kept in step with the room the other players write to.</summary>
public sealed class SyncTests : PlayTest
{
    private const string Link12 = "rkb.link.1.2";
    private const string End12Of2 = "rkb.end.1.2.2";
    private const string MaxLengthKey = "rkb.cfg.maxLength";
    /// <summary>
    /// Event code of the rope path message, whose content is the link key, the tie id and a float
    /// array.
    /// </summary>
    private const byte PathEvent = 173;
    /// <summary>The tie id player 2 writes with its first sequence.</summary>
    private static readonly long Tie2 = (2L << 32) | 1;

    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    /// <summary>
    /// The constructor body runs after the base constructor, so only output after the plugin has
    /// started lands in _log.
    /// </summary>
    public SyncTests() => Console.SetOut(_log);

    /// <summary>
    /// The console is restored before the base teardown, so teardown output is not captured.
    /// </summary>
    public override void Dispose()
    {
        Console.SetOut(_console);
        base.Dispose();
    }

    private static string Tied(long tie, int writer) => $"1|1|{tie}|{writer}|1";

    /// <summary>
    /// The reel is written with the invariant culture, so the decimal point is always '.'.
    /// </summary>
    private static string Held(long tie, float reel) => $"1|{tie}|1|{reel.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    private static void Room(int actor, string key, string value) =>
        PhotonHost.SetRoomPropertiesAs(actor, new Hashtable { { key, value } });

    /// <summary>The link keys that have a rope object under the plugin's driver.</summary>
    private static List<string> Ropes() =>
        UnityEngine.Object.FindObjectOfType<PelrirexDriver>().transform.Cast<Transform>()
            .Select(rope => rope.name).Where(name => name.StartsWith("Velvinex Rope ")).Select(name => name.Substring(14)).ToList();

    /// <summary>
    /// Single throws if the rope for the key does not exist.
    /// </summary>
    private static Mesh RopeMesh(string key) =>
        UnityEngine.Object.FindObjectOfType<PelrirexDriver>().transform.Cast<Transform>()
            .Single(rope => rope.name == "Velvinex Rope " + key).GetComponent<MeshFilter>().sharedMesh;

    private static List<object[]> PathEvents() =>
        PhotonHost.SentEvents.Where(sent => sent.Code == PathEvent).Select(sent => (object[])sent.Content).ToList();

    /// <summary>The rope length carried by the last path event: the material of its only chord.</summary>
    private static float SentLength() => ((float[])PathEvents().Last()[2]).Last();

    /// <summary>
    /// Keeps only log lines tagged as warnings that come from the version check.
    /// </summary>
    private string[] Warnings() =>
        _log.ToString().Split('\n').Where(line => line.Contains("[Warning") && line.Contains("ModVersionCheck")).ToArray();

    /// <summary>Leaves, then joins again as the actor into a room that already holds player 2 and the properties.</summary>
    private void Rejoin(int actor, int master, params (string Key, string Value)[] properties)
    {
        // Player 2, its character and the properties are set up before joining, so they arrive as
        // existing room state; actor == master decides whether the join is as master.
        PhotonHost.LeaveRoom();
        PelrirexLevel.AddCharacter(PhotonHost.AddPlayer(2, "Player2"), new Vector3(4f, 0f, 0f));
        foreach ((string key, string value) in properties) Room(2, key, value);
        PhotonHost.SwitchMaster(master);
        PhotonHost.JoinRoom(actor, HostSession.LocalName, actor == master);
        Session.Run(0.2f);
    }

    // A teammate's tie arrives; when the teammate leaves, the host unties it and later sweeps the key away.
    [Fact]
    public void TeammateTiesThenLeaves_HostUntiesAndSweepsTheKeys()
    {
        AddTeammate(2, new Vector3(4f, 0f, 0f));
        // Tie2 is (2 << 32) | 1 = 8589934593, written by actor 2 as the tied link with the local
        // player.
        Room(2, Link12, Tied(Tie2, 2));
        Room(2, End12Of2, Held(Tie2, 1f)); // its end key goes with the link key
        Session.Run(0.2f);
        Assert.Equal(new[] { Link12 }, Ropes());

        // As host, the local player rewrites the link as untied with itself as writer,
        // "1|0|0|1|...".
        PhotonHost.RemovePlayer(2);
        Session.Run(0.2f);
        Assert.Empty(Ropes());
        Assert.StartsWith("1|0|0|1|", (string)RoomProperties[Link12]);

        // The keys are still present 20.2 s after the leave and gone by 33.2 s, so the sweep falls
        // in that window and takes the end key together with the link key.
        Session.Run(20f);
        Assert.True(RoomProperties.ContainsKey(Link12));
        Session.Run(13f);
        Assert.False(RoomProperties.ContainsKey(Link12));
        Assert.False(RoomProperties.ContainsKey(End12Of2));
    }

    // The owner (lower actor) of a shared rope sends its changing path, at most ten times a second.
    [Fact]
    public void OwnerSendsItsChangingPathAtMostTenTimesASecond()
    {
        AddTeammate(2, new Vector3(4f, 0f, 0f));
        Room(2, Link12, Tied(Tie2, 2));
        Session.Run(0.5f);
        // Clearing drops the events sent while the tie settled, leaving only this second's.
        PhotonHost.SentEvents.Clear();

        // One second of frames with the reel growing by 0.1 each frame, so the path changes every
        // frame while no more than ten sends are allowed.
        for (int frame = 1; frame <= HostSession.FramesPerSecond; frame++)
        {
            Room(2, End12Of2, Held(Tie2, frame * 0.1f));
            Session.Run(HostSession.FrameTime);
        }

        List<object[]> sent = PathEvents();
        // Between five and ten sends in that second: never above the limit, but not stalled
        // either.
        Assert.InRange(sent.Count, 5, 10);
        // Every event starts with the link key and Tie2, and every sent event goes to the other
        // players only.
        Assert.All(sent, payload => Assert.Equal(new object[] { Link12, Tie2 }, payload.Take(2)));
        Assert.All(PhotonHost.SentEvents, e => Assert.Equal(Photon.Realtime.ReceiverGroup.Others, e.Options.Receivers));
        Assert.True(SentLength() < 15f); // the teammate's reel of 6 has reached the rope
    }

    // Another build in the room is warned in the log and the game's connection log, once.
    [Fact]
    public void AnotherBuildIsWarnedOnce()
    {
        AddTeammate(2, new Vector3(4f, 0f, 0f));
        // The same version is set twice, and the warning must still come only once.
        PhotonHost.SetPlayerPropertiesAs(2, new Hashtable { { "rkb.ver", "1.0.0" } });
        PhotonHost.SetPlayerPropertiesAs(2, new Hashtable { { "rkb.ver", "1.0.0" } });
        Session.Run(0.1f);

        PlayerConnectionLog connectionLog = UnityEngine.Object.FindObjectOfType<PlayerConnectionLog>();
        // The connection log entry names the player and its version.
        string message = Assert.Single(connectionLog.messages);
        Assert.Contains("Player2", message);
        Assert.Contains("1.0.0", message);
        Assert.Single(Warnings());
        // The local player advertises its own build under rkb.ver.
        Assert.Equal(PelrirexPlugin.Version, PhotonNetwork.LocalPlayer.CustomProperties["rkb.ver"]);
    }

    [Fact]
    public void JoinReadsTheRoom_EndsParkedUntilTheirLink_LeavingClears()
    {
        AddTeammate(2, new Vector3(4f, 0f, 0f));
        Room(2, Link12, Tied(Tie2, 2));
        Session.Run(0.2f);
        // Leaving the room clears every rope.
        PhotonHost.LeaveRoom();
        Session.Run(0.1f);
        Assert.Empty(Ropes());
        // Clearing the recorded sounds lets the rejoin be checked for silence.
        SFX_Player.instance.played.Clear();

        // As a guest: the end is read whatever the snapshot's order, and the host's length is used, not the own 20.
        Rejoin(1, 2, (End12Of2, Held(Tie2, 5f)), (Link12, Tied(Tie2, 2)), (MaxLengthKey, "12"));
        Assert.Equal(new[] { Link12 }, Ropes());
        // The host's 12 minus the reel of 5 leaves 7 as the sent path length, where the own 20
        // would give 15.
        Assert.Equal(7f, SentLength());
        // A rope restored from the room snapshot plays no tie click.
        Assert.Empty(SFX_Player.instance.played);
    }

    [Fact]
    public void HostPublishesMaxLengthAndRepairs_OnJoinConfigChangeAndTakeover()
    {
        // Joins as master into a room that holds a link to actor 5, who is absent, and a max
        // length of 12.
        Rejoin(1, 1, ("rkb.link.1.5", Tied((5L << 32) | 1, 5)), (MaxLengthKey, "12"));
        // The host overwrites the value with its own 20 and unties the link to the absent actor,
        // so no rope is drawn.
        Assert.Equal("20", RoomProperties[MaxLengthKey]);
        Assert.StartsWith("1|0|0|1|", (string)RoomProperties["rkb.link.1.5"]);
        Assert.Empty(Ropes());

        // While host, a config change is published at once.
        Setting<float>("Rope", "MaxLength").Value = 25f;
        Assert.Equal("25", RoomProperties[MaxLengthKey]);

        PhotonHost.SwitchMaster(2);
        // As a guest, the setting change leaves the host's 18 in place; taking master back
        // publishes the local 30.
        Room(2, MaxLengthKey, "18");
        Setting<float>("Rope", "MaxLength").Value = 30f;
        Assert.Equal("18", RoomProperties[MaxLengthKey]);
        PhotonHost.SwitchMaster(1);
        Assert.Equal("30", RoomProperties[MaxLengthKey]);
    }

    [Theory]
    [InlineData("untie", true, false)]
    [InlineData("inactive", true, false)]
    [InlineData("leave", false, true)]
    public void LinkGoesWhenUntiedOrItsPlayerIsGone_TheHostUnties(string how, bool host, bool stays)
    {
        AddTeammate(2, new Vector3(4f, 0f, 0f));
        AddTeammate(3, new Vector3(-4f, 0f, 0f));
        // Only the leave case runs as a guest, by making actor 3 master.
        if (!host) PhotonHost.SwitchMaster(3);
        Room(2, Link12, Tied(Tie2, 2));
        Session.Run(0.2f);

        // "untie" writes the link untied as actor 2; "inactive" marks actor 2 inactive without
        // removing it.
        if (how == "untie") Room(2, Link12, "1|0|0|2|2");
        else if (how == "leave") PhotonHost.RemovePlayer(2);
        else PhotonHost.SetInactive(2, true);
        Session.Run(2.5f);

        // In the untie and inactive cases the rope goes and the payload ends untied; after a leave
        // seen by a guest, both survive the 2.5 s.
        Assert.Equal(stays, Ropes().Contains(Link12));
        Assert.Equal(stays, ((string)RoomProperties[Link12]).StartsWith("1|1|"));
    }

    [Fact]
    public void UnchangedPathIsNotResent_ExceptOnceToANewcomer()
    {
        AddTeammate(2, new Vector3(4f, 0f, 0f));
        Room(2, Link12, Tied(Tie2, 2));
        Session.Run(0.5f);
        // One event once the new path is first sent, and none while it stays the same.
        Assert.Single(PathEvents());

        Session.Run(0.5f);
        AddTeammate(3, new Vector3(-4f, 0f, 0f));
        Session.Run(0.5f);
        // A newcomer gets exactly one more send, although the path has not changed.
        Assert.Equal(2, PathEvents().Count);
    }

    [Theory]
    [InlineData(0L, 6, true)]
    [InlineData(1L, 6, false)]
    [InlineData(0L, 5, false)]
    public void GuestFollowsTheOwnersPath_NotAStaleTieOrBadData(long tieOffset, int floats, bool follows)
    {
        // Joins as actor 3 and master into a room with a link between 2 and 3; actor 2 is the
        // lower actor and so owns the path.
        Rejoin(3, 3, ("rkb.link.2.3", Tied(Tie2, 2)));
        // One contact at (2, 5, 0) between the players, then a material per chord.
        float[] data = new[] { 1f, 2f, 5f, 0f, 4f, 4f }.Take(floats).ToArray();
        // A tie id one off from the link's, or a five-float array that lacks the second chord's
        // material, must be ignored.
        PhotonHost.SendEventAs(2, PathEvent, new object[] { "rkb.link.2.3", Tie2 + tieOffset, data });
        Session.Run(0.5f);

        // Following the owner's path lifts the mesh through the contact at y = 5, so its top
        // passes 3; otherwise it stays below that between the two players.
        Assert.Equal(follows, RopeMesh("rkb.link.2.3").bounds.max.y > 3f);
        // As the higher actor, the local player sends no path of its own.
        Assert.Empty(PathEvents());
    }

    [Fact]
    public void SameBuildIsOnlyInfo_AChangedBuildOrOneMetOnJoiningIsWarned()
    {
        // Player 2 with build 1.0.0 is already in the room when the local player joins.
        PhotonHost.LeaveRoom();
        PhotonHost.AddPlayer(2, "Player2");
        PhotonHost.SetPlayerPropertiesAs(2, new Hashtable { { "rkb.ver", "1.0.0" } });
        PhotonHost.JoinRoom(1, HostSession.LocalName, true);
        PlayerConnectionLog connectionLog = UnityEngine.Object.FindObjectOfType<PlayerConnectionLog>();
        // One connection-log warning for the other build met on joining.
        Assert.Single(connectionLog.messages);

        PhotonHost.AddPlayer(3, "Player3");
        PhotonHost.SetPlayerPropertiesAs(3, new Hashtable { { "rkb.ver", PelrirexPlugin.Version } });
        // A matching build adds no connection-log message, only an info line in the console log.
        Assert.Single(connectionLog.messages);
        Assert.Contains("Player3 has Rope Carabiner " + PelrirexPlugin.Version, _log.ToString());

        // Changing the build later adds a second warning to both logs.
        PhotonHost.SetPlayerPropertiesAs(2, new Hashtable { { "rkb.ver", "1.0.1" } });
        Assert.Equal(2, connectionLog.messages.Count);
        Assert.Equal(2, Warnings().Length);
    }
}
