// Stand-in for the game: interactables and the per-frame interaction raycast, items, the rope spool and its anchors.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    string GetInteractionText();
    string GetName();
}

/// <summary>
/// Each frame finds what the camera looks at; the interact key uses it when it is interactible.
/// </summary>
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public float distance = 4f;
    /// <summary>What the player looks at this frame; GUIManager shows it.</summary>
    public IInteractible currentHovered;

    private void Awake() => instance = this;

    private void Update()
    {
        Character local = Character.localCharacter;
        DoInteractableRaycasts(out IInteractible result);
        if (IsGone(result)) result = null;
        if (!ReferenceEquals(result, currentHovered))
        {
            if (!IsGone(currentHovered)) currentHovered.HoverExit();
            currentHovered = result;
            result?.HoverEnter();
        }
        bool blocked = GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
        if (currentHovered != null && local != null && !blocked && CharacterInput.action_interact.WasPressedThisFrame()
            && currentHovered.IsInteractible(local))
            currentHovered.Interact(local);
    }

    /// <summary>The first interactible along the camera's view within reach (or overrideDistance when given).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractableRaycasts(out IInteractible interactableResult, float overrideDistance = -1f)
    {
        interactableResult = null;
        if (MainCamera.instance == null) return;
        Transform view = MainCamera.instance.transform;
        float reach = overrideDistance > 0f ? overrideDistance : distance;
        if (Physics.Raycast(view.position, view.forward, out RaycastHit hit, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            interactableResult = hit.collider.GetComponentInParent<IInteractible>();
    }

    private static bool IsGone(IInteractible interactible) =>
        interactible == null || (interactible is UnityEngine.Object unity && unity == null);
}

public class Item : MonoBehaviour
{
    /// <summary>Hold pose: forward in look space (z forward, x right, y up), position in the look transform's space.</summary>
    public Vector3 defaultForward = Vector3.forward;
    public Vector3 defaultPos = new Vector3(0.1f, -0.3f, 0.5f);
    /// <summary>How far a use in progress has come, 0 to 1; the item-use bar shows it.</summary>
    public float progress;
}

/// <summary>What a rope spool can do with anchors, and how its rope looks.</summary>
[Serializable]
public class RopeTier
{
    public float maxAnchorDistance = 10f;
    public float maxAnchorGhostDistance = 15f;
    public GameObject anchorPreview;
    public GameObject anchorPrefab;
    public Material ropeMaterial;
}

public class RopeSpool : MonoBehaviour
{
    public Transform ropeSpoolTf, ropeStart, ropeBase;
    public RopeTier ropeTier = new RopeTier();
    /// <summary>Rope left on the spool, in gauge segments.</summary>
    public float segments = 40f;
}

public class RopeAnchor : MonoBehaviour
{
    public Transform anchorPoint;
    public GameObject normalPart, ghostPart;

    /// <summary>Shows the ghost look instead of the solid one.</summary>
    public bool Ghost
    {
        get => ghostPart.activeSelf;
        set
        {
            normalPart.SetActive(!value);
            ghostPart.SetActive(value);
        }
    }
}

/// <summary>Map objects the game marks by component.</summary>
public class ScoutCannon : MonoBehaviour { }

public class BreakableBridge : MonoBehaviour { }

public class Luggage : MonoBehaviour { }

public class MirageLuggage : MonoBehaviour { }
