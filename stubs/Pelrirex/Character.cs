// Stand-in for the game: the player character with its data, references and parts (input, items, afflictions,
// animations, ragdoll, grabbing), moved plainly on the fixed step.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using Zorro.Core;

public enum BodypartType { Torso, Hand_L, Hand_R }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}

[Serializable]
public class CharacterData
{
    /// <summary>The character's velocity: AddForce and gravity change it, the fixed step moves by it.</summary>
    public Vector3 avarageVelocity;
    public Item currentItem;
    public bool dead, passedOut, fullyPassedOut, isStuck;
    /// <summary>Fall time left; counts down, and the character can't act while it is above zero.</summary>
    public float fallSeconds;
    public bool isClimbing, isClimbingAnything, isGrounded;
    /// <summary>Set by whoever aims the character; right and up follow from it every frame.</summary>
    public Vector3 lookDirection = Vector3.forward, lookDirection_Right = Vector3.right, lookDirection_Up = Vector3.up;
    public float outOfStaminaClimbingFor, sinceGrounded, sincePressReach = 10f;
    public float currentStamina = 1f, extraStamina;
}

[Serializable]
public class CharacterRefs
{
    public PhotonView view;
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public CharacterInput input;
    public Animator animator;
    public Rig ikRig, ikRight, ikLeft;
    public Transform IKHandTargetLeft, IKHandTargetRight, animationItemTransform, animationLookTransform;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    private const float StepUp = 0.5f, GroundProbe = 0.05f, GroundFriction = 8f;
    /// <summary>Longer than this in the air and the character falls, for FallAfterAirtime seconds.</summary>
    private const float AirtimeToFall = 2f, FallAfterAirtime = 2f;
    /// <summary>Out of stamina on a wall for this long, the grip gives.</summary>
    private const float ClimbGripSeconds = 3f;
    private static readonly System.Random Random = new System.Random();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public bool isBot;

    public CharacterInput input => refs.input;
    public PhotonView photonView => refs.view;
    public bool IsLocal => photonView != null && photonView.Owner != null && photonView.Owner.IsLocal;
    public Vector3 Center => GetBodypart(BodypartType.Torso).transform.position;

    private void Awake()
    {
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.RemoveAll(character => ReferenceEquals(character, this));
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>(true))
            if (part.partType == type) return part;
        return null;
    }

    public bool CanDoInput() => !data.dead && !data.passedOut && !data.fullyPassedOut && data.fallSeconds <= 0f;

    /// <summary>Acceleration in m/s² for this fixed step, scaled by a random factor between the two.</summary>
    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        float scale = minRandomMultiplier + (maxRandomMultiplier - minRandomMultiplier) * (float)Random.NextDouble();
        data.avarageVelocity += force * scale * Time.fixedDeltaTime;
    }

    public float GetTotalStamina() => data.currentStamina + data.extraStamina;

    public bool OutOfStamina() => GetTotalStamina() <= 0f;

    /// <summary>Bonus stamina goes first when allowed; false when there wasn't enough.</summary>
    public bool UseStamina(float usage, bool useBonusStamina, bool fromRpc)
    {
        bool enough = (useBonusStamina ? GetTotalStamina() : data.currentStamina) >= usage;
        if (useBonusStamina)
        {
            float bonus = Mathf.Min(data.extraStamina, usage);
            data.extraStamina -= bonus;
            usage -= bonus;
        }
        data.currentStamina = Mathf.Max(data.currentStamina - usage, 0f);
        return enough;
    }

    public void ClampSinceGrounded(float max) => data.sinceGrounded = Mathf.Min(data.sinceGrounded, max);

    public void Fall(float seconds, float screenShake)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        if (IsLocal && GamefeelHandler.instance != null) GamefeelHandler.instance.rotation += Vector3.right * screenShake;
    }

    /// <summary>Reached through PhotonView.RPC: the fall ends.</summary>
    public void RPCA_UnFall() => data.fallSeconds = 0f;

    public bool IsStuck() => data.isStuck;

    public void UnStick() => data.isStuck = false;

    private void Update()
    {
        Vector3 look = data.lookDirection.sqrMagnitude > 0f ? data.lookDirection.normalized : transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, look);
        data.lookDirection_Right = right.sqrMagnitude > 1e-6f ? right.normalized : transform.right;
        data.lookDirection_Up = Vector3.Cross(look, data.lookDirection_Right);
        Vector3 flat = new Vector3(look.x, 0f, look.z);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        if (refs.animationLookTransform != null)
            refs.animationLookTransform.rotation = Quaternion.LookRotation(look, data.lookDirection_Up);
        data.sincePressReach += Time.deltaTime;
        data.fallSeconds = Mathf.Max(data.fallSeconds - Time.deltaTime, 0f);
    }

    /// <summary>
    /// Only the owner moves its character (the others' positions come from their owners); every character finds
    /// the ground under its feet.
    /// </summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Vector3 feet = transform.position;
        if (!IsLocal)
        {
            SetGrounded(OnGround(feet, feet, out _), dt);
            return;
        }
        if (data.isStuck)
        {
            data.avarageVelocity = Vector3.zero;
            return;
        }
        Vector3 velocity = data.avarageVelocity;
        if (data.isClimbingAnything) velocity = Vector3.zero;
        else velocity += Physics.gravity * dt;
        Vector3 next = feet + velocity * dt;
        float groundY = 0f;
        bool grounded = velocity.y <= 0f && OnGround(feet, next, out groundY);
        if (grounded)
        {
            next.y = groundY;
            float keep = Mathf.Max(1f - GroundFriction * dt, 0f);
            velocity = new Vector3(velocity.x * keep, 0f, velocity.z * keep);
        }
        transform.position = next;
        data.avarageVelocity = velocity;
        SetGrounded(grounded, dt);

        if (data.isClimbing && OutOfStamina())
        {
            data.outOfStaminaClimbingFor += dt;
            if (data.outOfStaminaClimbingFor > ClimbGripSeconds) data.isClimbing = data.isClimbingAnything = false;
        }
        else data.outOfStaminaClimbingFor = 0f;

        if (!grounded && !data.isClimbingAnything && data.sinceGrounded > AirtimeToFall && data.fallSeconds <= 0f)
            Fall(FallAfterAirtime, 0f);
    }

    /// <summary>Terrain under the feet on the way from one point to the next, within a step.</summary>
    private static bool OnGround(Vector3 feet, Vector3 next, out float groundY)
    {
        groundY = next.y;
        float reach = StepUp + Mathf.Max(feet.y - next.y, 0f) + GroundProbe;
        if (!Physics.Raycast(feet + Vector3.up * StepUp, Vector3.down, out RaycastHit hit, reach,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore)
            || next.y > hit.point.y + GroundProbe)
            return false;
        groundY = hit.point.y;
        return true;
    }

    private void SetGrounded(bool grounded, float dt)
    {
        data.isGrounded = grounded;
        data.sinceGrounded = grounded ? 0f : data.sinceGrounded + dt;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Electrified, Bleeding }

    public float[] currentStatuses = new float[2];

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public void SubtractStatus(STATUSTYPE type, float amount, bool fromRPC, bool decreasedNaturally) =>
        currentStatuses[(int)type] = Mathf.Max(currentStatuses[(int)type] - amount, 0f);
}

/// <summary>Local input, sampled each frame; nothing while a window blocks input.</summary>
public class CharacterInput : MonoBehaviour
{
    public static readonly InputAction action_interact = Enabled("<Keyboard>/e");
    public static readonly InputAction action_scrollForward = Enabled("<Mouse>/forwardButton");
    public static readonly InputAction action_scrollBackward = Enabled("<Mouse>/backButton");
    public static readonly InputAction action_scrollUp = Enabled("<Mouse>/scroll/up");
    public static readonly InputAction action_scrollDown = Enabled("<Mouse>/scroll/down");

    public float scrollInput;
    public bool scrollForwardIsPressed, scrollBackwardIsPressed;

    private static InputAction Enabled(string binding)
    {
        InputAction action = new InputAction(binding: binding);
        action.Enable();
        return action;
    }

    private void Update()
    {
        if (!GetComponent<Character>().IsLocal) return;
        bool blocked = GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
        scrollForwardIsPressed = !blocked && action_scrollForward.IsPressed();
        scrollBackwardIsPressed = !blocked && action_scrollBackward.IsPressed();
        scrollInput = blocked ? 0f : (action_scrollUp.IsPressed() ? 1f : 0f) - (action_scrollDown.IsPressed() ? 1f : 0f);
    }
}

public class CharacterItems : MonoBehaviour
{
    private const string RightGrip = "Hand_R", LeftGrip = "Hand_L";

    public Item[] slots = new Item[3];
    [SerializeField] private Character character;

    private void Awake() => character = GetComponent<Character>();

    /// <summary>Puts the held item away; a slot with an item in it is then taken in hand.</summary>
    public void EquipSlot(Optionable<byte> slot)
    {
        Item held = character.data.currentItem;
        if (held != null) held.gameObject.SetActive(false);
        character.data.currentItem = null;
        if (slot.IsSome && slot.Value < slots.Length && slots[slot.Value] != null)
        {
            character.data.currentItem = slots[slot.Value];
            character.data.currentItem.gameObject.SetActive(true);
        }
    }

    public Vector3 GetItemPosRight(Item item) => character.refs.animationItemTransform.TransformPoint(Grip(item, RightGrip).position);
    public Vector3 GetItemPosLeft(Item item) => character.refs.animationItemTransform.TransformPoint(Grip(item, LeftGrip).position);
    public Quaternion GetItemRotRight(Item item) => character.refs.animationItemTransform.rotation * Grip(item, RightGrip).rotation;
    public Quaternion GetItemRotLeft(Item item) => character.refs.animationItemTransform.rotation * Grip(item, LeftGrip).rotation;

    /// <summary>The item's grip point in the item's own space, as held at the character's item transform.</summary>
    private static (Vector3 position, Quaternion rotation) Grip(Item item, string name)
    {
        Transform root = item.transform;
        foreach (Transform point in item.GetComponentsInChildren<Transform>(true))
            if (point.name == name)
                return (root.InverseTransformPoint(point.position), Quaternion.Inverse(root.rotation) * point.rotation);
        return (Vector3.zero, Quaternion.identity);
    }
}

/// <summary>Each frame: the idle pose, then the arm IK weights and hand targets for the held item.</summary>
public class CharacterAnimations : MonoBehaviour
{
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    public float holdingItemIdleIndex = 1f;
    [SerializeField] private Character character;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        character.refs.animator.SetFloat(IdleHash, character.data.currentItem != null ? holdingItemIdleIndex : 0f);
        HandleIK();
        ConfigureIK();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleIK()
    {
        if (character.refs.ikRight == null) return;
        float weight = character.data.currentItem != null ? 1f : 0f;
        character.refs.ikRig.weight = weight;
        character.refs.ikRight.weight = weight;
        character.refs.ikLeft.weight = weight;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfigureIK()
    {
        Item item = character.data.currentItem;
        CharacterRefs refs = character.refs;
        if (item == null || refs.IKHandTargetLeft == null) return;
        refs.IKHandTargetRight.SetPositionAndRotation(refs.items.GetItemPosRight(item), refs.items.GetItemRotRight(item));
        refs.IKHandTargetLeft.SetPositionAndRotation(refs.items.GetItemPosLeft(item), refs.items.GetItemRotLeft(item));
    }
}

/// <summary>Each frame places the item transform at the held item's hold point, and the item there.</summary>
public class CharacterRagdoll : MonoBehaviour
{
    [SerializeField] private Character character;

    private void Awake() => character = GetComponent<Character>();

    private void Update() => SaveAdditionalTransformPositions();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveAdditionalTransformPositions()
    {
        Item item = character.data.currentItem;
        if (item == null) return;
        CharacterData data = character.data;
        Vector3 forward = data.lookDirection * item.defaultForward.z + data.lookDirection_Right * item.defaultForward.x
                        + data.lookDirection_Up * item.defaultForward.y;
        Transform hold = character.refs.animationItemTransform;
        hold.SetPositionAndRotation(character.refs.animationLookTransform.TransformPoint(item.defaultPos),
            forward.sqrMagnitude > 0f ? Quaternion.LookRotation(forward) : hold.rotation);
        item.transform.SetPositionAndRotation(hold.position, hold.rotation);
    }
}

/// <summary>
/// A character that pressed reach a moment ago helps up whoever it reaches toward in range, if they can be helped.
/// </summary>
public class CharacterGrabbing : MonoBehaviour
{
    private const float ReachSeconds = 0.25f, ReachRange = 4f, ReachAngle = 90f;

    [SerializeField] private Character character;

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        if (character.data.sincePressReach > ReachSeconds || !character.CanDoInput()) return;
        foreach (Character target in Character.AllCharacters.ToArray())
        {
            if (target == null || target == character) continue;
            Vector3 offset = target.Center - character.Center;
            if (offset.sqrMagnitude > ReachRange * ReachRange || Vector3.Angle(character.data.lookDirection, offset) > ReachAngle)
                continue;
            if (!TargetCanBeHelped(target, character)) continue;
            target.data.isClimbing = target.data.isClimbingAnything = false;
            target.refs.view.RPC(nameof(Character.RPCA_UnFall), RpcTarget.All);
        }
    }

    /// <summary>Only a live, conscious climber can be pulled up by someone else.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TargetCanBeHelped(Character target, Character helper) =>
        target != helper && !target.data.dead && !target.data.passedOut && target.data.isClimbing;
}
