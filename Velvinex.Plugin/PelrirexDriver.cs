/*
 * Builds the mod's object graph once in Initialize and then drives it from Unity's frame
 * callbacks. Most helpers share one LinkRegistry, RopeHandPolicy, ActorStates and
 * RopePresenterPool, so a change one makes is seen by the others in the same frame. Update handles
 * input, holding, reeling and per-frame cleanup. FixedUpdate applies rope forces and the recovery
 * rules that read them, and LateUpdate renders spools and ropes after both. The registry's
 * LinkAdded and LinkRemoved events, subscribed in OnEnable, keep colours, rope presenters, sounds
 * and per-link state in step with the link list, so Initialize must run before the first enable.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Debugging;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Input;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Network;
using Velvinex.Plugin.Patches;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin;

/// <summary>
/// Scene component that drives the mod.
/// </summary>
public sealed class PelrirexDriver : MonoBehaviour
{
    /// <summary>
    /// Caps the step passed to rope rendering, so a slow frame moves the rope visuals by at most
    /// 1/30 s: a 0.1 s frame is rendered as a 0.0333 s step.
    /// </summary>
    private const float MaxVisualDeltaTime = 1f / 30f;

    private PelrirexConfig _config;
    /// <summary>
    /// The shared link list; its add and remove events drive OnLinkAdded and OnLinkRemoved, and
    /// most helpers built in Initialize read links from it.
    /// </summary>
    private LinkRegistry _registry;
    private DeathUntieRule _deathRule;
    private RopeHandPolicy _policy;
    private CharacterDirectory _characters;
    private ActorStates _actors;

    private KeyBinding _linkKey;
    private KeyBinding _anchorKey;
    private KeyBinding _pullKey;
    private KeyBinding _unwindKey;
    private TestDummy _dummy;

    private LinkHoldInput _linkHold;
    private AnchorInput _anchorInput;
    private AnchorSync _anchorSync;
    private AnchorRopes _anchorRopes;

    private RopeHands _hands;
    private ReelDriver _reelDriver;
    private AutoHandUp _handUp;
    private RopeHoldPoses _poses;
    private LinkColors _colors;
    private SpoolProps _spools;
    private RopeForces _forces;
    private RopeRescue _rescue;
    private HangRecovery _hangRecovery;
    private RopeKnockdown _knockdown;
    private PelrirexHookFeed _hookFeed;
    private RopePresenterPool _ropes;
    private RoomLinkSync _sync;
    private ModVersionCheck _versionCheck;
    private RopePathSync _pathSync;
    private RopeColliderFilter _colliderFilter;
    private LinkSoundFeedback _sounds;
    private IDebugTools _debug;
    private ConfigWindowInput _configWindow;

    /// <summary>
    /// Dereferences fields with no null checks, so it depends on Initialize having run;
    /// PelrirexPlugin keeps the object inactive until then.
    /// </summary>
    private void OnEnable()
    {
        _registry.LinkAdded += OnLinkAdded;
        _registry.LinkRemoved += OnLinkRemoved;
        _ropes.RopeInteracted += OnRopeInteracted;
        _sync.Enable();
        _anchorSync.Enable();
        _versionCheck.Enable();
        _pathSync.Enable();
    }

    /// <summary>
    /// Undoes each subscription and Enable from OnEnable, so a later re-enable does not attach the
    /// handlers twice.
    /// </summary>
    private void OnDisable()
    {
        if (_registry != null)
        {
            _registry.LinkAdded -= OnLinkAdded;
            _registry.LinkRemoved -= OnLinkRemoved;
        }
        if (_ropes != null) _ropes.RopeInteracted -= OnRopeInteracted;
        _sync?.Disable();
        _anchorSync?.Disable();
        _versionCheck?.Disable();
        _pathSync?.Disable();
        _hookFeed.Clear();
    }

    /// <summary>
    /// Disposes the four key bindings created in Initialize, plus the debug tools and the config
    /// window input that hold their own bindings.
    /// </summary>
    private void OnDestroy()
    {
        _linkKey?.Dispose();
        _anchorKey?.Dispose();
        _pullKey?.Dispose();
        _unwindKey?.Dispose();
        _debug?.Dispose();
        _configWindow?.Dispose();
    }

    private void Update()
    {
        _configWindow.Tick();
        // Runs before the early return below, so room link sync keeps ticking even while there is
        // no local character or camera.
        _sync.Tick(Time.deltaTime, Time.time);

        Character character = Character.localCharacter;
        // Without a room, a local character or a camera, all per-frame input, pose, hand-up,
        // knockdown, filter, spool, hook feed and overlay state is reset, and nothing else runs
        // this frame.
        if (!PhotonNetwork.InRoom || character == null || MainCamera.instance == null)
        {
            _linkHold.Cancel();
            _poses.Clear();
            _anchorInput.Cancel();
            _handUp.Stop();
            _knockdown.Clear();
            _colliderFilter.Clear();
            _spools.Clear();
            _hookFeed.Clear();
            _debug.Hide();
            return;
        }

        _characters.Refresh();
        int actor = _registry.LocalActor;
        Footing footing = _actors.FootingOf(actor);
        Transform viewpoint = MainCamera.instance.transform;

        bool pulling = false;
        bool unwinding = false;
        // Holding is read before input is processed; it is read again after Enforce below, because
        // Enforce runs in between.
        bool holdingNow = _hands.IsHolding(actor);
        // While the config editor is open, link and anchor input are cancelled so typing in it
        // cannot tie or anchor. Both reel flags stay false.
        if (_configWindow.IsOpen)
        {
            _anchorInput.Cancel();
            _linkHold.Cancel();
        }
        else
        {
            _anchorInput.Tick(
                character,
                actor,
                footing,
                viewpoint,
                holdingNow && _config.UnwindKey.Value == _config.AnchorKey.Value);
            _debug.TickInput(actor, viewpoint);
            _linkHold.Tick(character, actor, footing, viewpoint, holdingNow, Time.deltaTime);
            // Pulling is suppressed while the link hold has a pending action, so the same frame
            // never does both.
            pulling = _pullKey.IsPressed && !_linkHold.HasAction;
            unwinding = _unwindKey.IsPressed;
        }

        // Hand enforcement runs first so the reel below sees this frame's holding state.
        _hands.Enforce(character, actor, footing, Time.deltaTime);
        _anchorRopes.Tick(character, actor, footing, Time.deltaTime);
        // The reel ticks only while a rope is held; otherwise it is stopped, so no reeling carries
        // over after letting go.
        if (_hands.IsHolding(actor))
            _reelDriver.Tick(character, actor, footing, pulling, unwinding, Time.deltaTime);
        else
            _reelDriver.Stop();
        // Reads IsReelingIn, which the reel tick or stop above has just set, so it must come after
        // it.
        _handUp.Tick(character, actor, _reelDriver.IsReelingIn, Time.deltaTime);
        _pathSync.Tick(actor, Time.deltaTime);

        _knockdown.Tick(character, actor, Time.deltaTime);

        _poses.Refresh(Time.deltaTime);
        // Untying dead players runs after all input and rope updates, and the hook feed then
        // publishes the resulting state.
        UntieDead(actor);
        _hookFeed.Publish(actor, footing, viewpoint, _hangRecovery.IsHanging);
        _debug.ShowOverlay(character, actor);
    }

    private void FixedUpdate()
    {
        Character character = Character.localCharacter;
        // Forces are also skipped while the local character is dead.
        if (!PhotonNetwork.InRoom || character == null || character.data.dead) return;

        // Applied first, so IsPulledByTeammate and IsOnTautRope reflect this physics step when
        // rescue and hang recovery read them.
        _forces.Apply(character, _registry.LocalActor);
        _rescue.Tick(character, _forces.IsPulledByTeammate);
        _hangRecovery.Tick(
            character,
            _actors.FootingOf(_registry.LocalActor),
            _forces.IsOnTautRope,
            _forces.IsPulledByTeammate,
            Time.fixedDeltaTime);
        _forces.ApplyToDummy(_dummy);
    }

    private void LateUpdate()
    {
        // Renders after every Update, so spools and ropes use this frame's final positions.
        if (!PhotonNetwork.InRoom) return;
        _spools.Render();
        _ropes.Render(Mathf.Min(Time.deltaTime, MaxVisualDeltaTime));
    }

    /// <summary>Wires everything up once the options are read.</summary>
    public void Initialize(PelrirexConfig config, PelrirexAssets assets, ManualLogSource log)
    {
        _config = config;
        // Rope settings shared by the stability resolver, tension solver, reel, input handlers,
        // anchor ropes and room sync.
        LobbyRopeSettings physical = new LobbyRopeSettings(config);

        _policy = new RopeHandPolicy();
        PhotonLinkTransport transport = new PhotonLinkTransport();
        _registry = new LinkRegistry(transport);
        _colors = new LinkColors(_registry);
        // PelrirexHooks fields are static, so these objects can be reached by code outside this
        // component.
        PelrirexHooks.Badges = new PlayerListBadges(_colors, assets.ReticleSprite, log);
        PelrirexHooks.HangingCamera = new HangingCamera();
        PelrirexHooks.Hud = new CarabinerHud(
            assets.ReticleSprite,
            new HookIndicatorView(assets.HookIndicatorSprite, assets.HookRetractSprite),
            log);
        _characters = new CharacterDirectory();
        _dummy = new TestDummy();
        VanillaRopeSpool spool = new VanillaRopeSpool();
        PelrirexHooks.Spool = spool;
        AnchorVisuals anchorVisuals = new AnchorVisuals(spool);
        // The anchor board feeds ActorStates, anchor input, anchor sync, anchor ropes and the hook
        // feed.
        AnchorBoard anchors = new AnchorBoard(_registry, anchorVisuals);
        _poses = new RopeHoldPoses(_registry, _characters);
        PelrirexHooks.HoldPoses = _poses.Poses;
        _spools = new SpoolProps(transform, spool, _poses, _registry, _colors, config);
        _actors = new ActorStates(_characters, anchors, _spools, _dummy);
        _deathRule = new DeathUntieRule(_actors);

        StabilityResolver stability = new StabilityResolver(physical, _policy, _actors);
        TensionSolver tension = new TensionSolver(physical);
        AnchorRopeSettings anchorPhysical = new AnchorRopeSettings(physical, config);
        // A second solver built on anchor-specific settings derived from the shared ones;
        // RopeForces gets both solvers.
        TensionSolver anchorTension = new TensionSolver(anchorPhysical);
        RopeReel reel = new RopeReel(physical, _policy);
        _colliderFilter = new RopeColliderFilter();
        PhysicsRopeObstacles obstacles = new PhysicsRopeObstacles(
            HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), transform, _colliderFilter);

        HookLengths hookLengths = new HookLengths();
        // HookLengths is shared with AnchorRopes below, so hook lengths it sets feed into
        // LinkLengths.
        LinkLengths lengths = new LinkLengths(reel, hookLengths);
        _ropes = new RopePresenterPool(
            transform, config, lengths, new RopeSegmentation(config), _actors, _registry, _policy, obstacles, spool);

        _linkKey = new KeyBinding(config.LinkKey);
        _anchorKey = new KeyBinding(config.AnchorKey);
        _pullKey = new KeyBinding(config.PullKey);
        _unwindKey = new KeyBinding(config.UnwindKey);
        _linkHold = new LinkHoldInput(
            _registry, new LinkTargetPicker(config, _dummy), _linkKey, physical);
        _anchorSync = new AnchorSync(anchors);
        _anchorInput = new AnchorInput(
            anchors, _anchorSync, anchorVisuals, spool, _anchorKey, physical);
        _anchorRopes = new AnchorRopes(
            _registry, anchors, _ropes, physical, config.HookRetractSpeed, config.HookLength, hookLengths);

        _hands = new RopeHands(_registry, _policy, _actors);
        TeamPull pull = new TeamPull(_policy, _actors);
        // ReelDriver gets the shared RopeReel, which the forces, knockdown, hook feed and debug
        // report also use.
        _reelDriver = new ReelDriver(_registry, reel, tension, _ropes, pull);
        _handUp = new AutoHandUp(_registry, _characters, _actors, config.AutoHandUp);
        LedgeAssist ledges = new LedgeAssist();
        MantleAssist mantles = new MantleAssist();
        _forces = new RopeForces(
            _registry, stability, tension, anchorTension, lengths, _actors, _ropes, config, obstacles,
            ledges, mantles);
        _rescue = new RopeRescue(config.FreeWhenPulled);
        _hangRecovery = new HangRecovery(config.HangRecoverySeconds, config.RecoverWhenHeld);
        _knockdown = new RopeKnockdown(_registry, reel, _ropes, config);

        // Uses the same transport as the registry, so snapshots and link changes travel over one
        // channel.
        _sync = new RoomLinkSync(
            transport, _registry, new UntiedKeySweeper(), new DepartedUntieRule(), physical, config);
        _versionCheck = new ModVersionCheck(PelrirexPlugin.Version, log);
        _pathSync = new RopePathSync(_registry, _ropes);
        _sounds = new LinkSoundFeedback(new CarabinerSounds(assets, config), _actors);

        _hookFeed = new PelrirexHookFeed(
            _registry, reel, _policy, _ropes, _linkHold, anchors, _anchorRopes, _handUp,
            _colors, config.RopeColor, config.LinkKey, config.PullKey, config.UnwindKey, config.StableCamera);
        PelrirexHooks.GaugeTint = new RopeGaugeTint();

        // The editor is added as a component on this object and bound to the config file it edits.
        ConfigEditorWindow editor = gameObject.AddComponent<ConfigEditorWindow>();
        editor.Initialize(config.File);
        _configWindow = new ConfigWindowInput(editor, new KeyBinding(config.ConfigEditorKey));

        _debug = BuildFlavor.HasDebugTools
            ? CreateDebugTools(config, log, new RopeDebugReport(
                _registry, _actors, stability, tension, reel, lengths, pull, ledges, mantles, _ropes, physical, anchorPhysical))
            : new NoDebugTools();
    }

    /// <summary>
    /// Reused every frame by UntieDead; Collect fills it each time.
    /// </summary>
    private readonly List<RopeLink> _deadLinks = new List<RopeLink>();

    private void UntieDead(int actor)
    {
        // Collect gets the link list, the local actor and whether this client is the master
        // client, and writes the links to untie into _deadLinks.
        _deathRule.Collect(_registry.Links, actor, PhotonNetwork.IsMasterClient, _deadLinks);
        foreach (RopeLink link in _deadLinks)
        {
            // Links whose first actor is an anchor are left tied.
            if (AnchorActors.IsAnchor(link.FirstActor)) continue;
            _registry.Untie(link);
        }
    }

    private IDebugTools CreateDebugTools(PelrirexConfig config, ManualLogSource log, RopeDebugReport report)
    {
        KeyBinding key = new KeyBinding(config.TestDummyKey);
        TestDummyInput dummyInput = new TestDummyInput(_registry, _dummy, key, log);
        return new DebugTools(config, report, gameObject.AddComponent<RopeDebugOverlay>(), key, dummyInput);
    }

    private void OnRopeInteracted(RopeLink link)
    {
        // Interacting with a rope toggles whether the local character holds that link.
        _hands.Toggle(Character.localCharacter, link);
    }

    private void OnLinkAdded(RopeLink link)
    {
        // A colour is assigned before the presenter is added, so the new rope can be tinted right
        // away.
        _colors.Assign(link);
        _ropes.Add(link);
        if (_colors.TryGetColor(link, out Color color)) _ropes.Tint(link, color);
        // The tie sound is skipped while a room snapshot is being read, so links loaded in bulk
        // make no sound.
        if (!_sync.IsReadingSnapshot) _sounds.Tied(link);
    }

    private void OnLinkRemoved(RopeLink link)
    {
        // Per-link state is dropped and the colour released before the presenter is removed last.
        _pathSync.Forget(link);
        _knockdown.Forget(link);
        _colors.Release(link);
        _sounds.Untied(link);
        _ropes.Remove(link);
    }
}
