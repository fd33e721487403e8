// Stand-in for the game: the HUD (reticles, interact prompt, rope gauge, item-use fill), localisation, input
// sprites, the connection log and the player list.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.UI;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

/// <summary>Each frame: the reticle and interact prompt, the rope gauge, then the window flags.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public IInteractible currentInteractable;
    public GameObject interactPromptPrimary;
    public TMP_Text interactPromptText, interactNameText;
    public GameObject reticleDefault, reticleRope;
    public Image reticleDefaultImage;
    public Color reticleColorDefault = Color.white;
    public List<GameObject> reticleList = new List<GameObject>();
    public UI_Rope ui_rope;
    public bool windowShowingCursor, windowBlockingInput;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetReticle(reticleDefault);
        ui_rope.gameObject.SetActive(false);
        RefreshInteractablePrompt();
    }

    private void Update()
    {
        UpdateReticle();
        UpdateRope();
        UpdateWindowStatus();
    }

    /// <summary>Follows what Interaction hovers; the rope reticle while a spool is in hand, none while unable to act.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateReticle()
    {
        IInteractible hovered = Interaction.instance != null ? Interaction.instance.currentHovered : null;
        if (!ReferenceEquals(hovered, currentInteractable))
        {
            currentInteractable = hovered;
            RefreshInteractablePrompt();
        }
        Character local = Character.localCharacter;
        GameObject reticle = null;
        if (local != null && local.CanDoInput())
            reticle = local.data.currentItem != null && local.data.currentItem.GetComponent<RopeSpool>() != null ? reticleRope : reticleDefault;
        SetReticle(reticle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReticle(GameObject activeReticle)
    {
        foreach (GameObject reticle in reticleList)
            if (reticle != null && reticle.activeSelf != (reticle == activeReticle)) reticle.SetActive(reticle == activeReticle);
    }

    public void RefreshInteractablePrompt()
    {
        bool show = !(currentInteractable == null || (currentInteractable is Object unity && unity == null));
        interactPromptPrimary.SetActive(show);
        interactNameText.gameObject.SetActive(show);
        if (!show) return;
        interactPromptText.text = currentInteractable.GetInteractionText();
        interactNameText.text = currentInteractable.GetName();
    }

    /// <summary>The gauge shows the rope left on a spool in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRope()
    {
        Character local = Character.localCharacter;
        Item item = local != null ? local.data.currentItem : null;
        RopeSpool spool = item != null ? item.GetComponent<RopeSpool>() : null;
        ui_rope.gameObject.SetActive(spool != null);
        if (spool != null) ui_rope.UpdateRope(Mathf.RoundToInt(spool.segments));
    }

    /// <summary>The stand-in opens no windows of its own, so nothing shows the cursor or blocks input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindowStatus()
    {
        windowShowingCursor = false;
        windowBlockingInput = false;
    }
}

/// <summary>The rope gauge: its images (drawn with the rope gauge shader) fill to the segments shown.</summary>
public class UI_Rope : MonoBehaviour
{
    public Image rope, ropeEnd;
    public int maxSegments = 120;
    public int segments;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRope(int segments)
    {
        this.segments = segments;
        rope.fillAmount = Mathf.Clamp01((float)segments / maxSegments);
        RectTransform bar = rope.rectTransform;
        ropeEnd.rectTransform.anchoredPosition = bar.anchoredPosition + Vector2.right * bar.sizeDelta.x * (rope.fillAmount - 0.5f);
    }
}

/// <summary>The item-use fill, shown while something fills it.</summary>
public class UI_UseItemProgress : MonoBehaviour
{
    public Image fill;

    private void Update() => fill.gameObject.SetActive(UpdateFillAmount());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateFillAmount()
    {
        Character local = Character.localCharacter;
        Item item = local != null ? local.data.currentItem : null;
        if (item == null || item.progress <= 0f) return false;
        fill.fillAmount = item.progress;
        return true;
    }
}

/// <summary>Grows the object from nothing to full size over time each time it is enabled.</summary>
public class ScaleOnEnable : MonoBehaviour
{
    public enum EaseType { Linear, OutQuad }

    public float time = 0.2f;
    [SerializeField] private EaseType easeType = EaseType.OutQuad;
    private float _elapsed;

    private void OnEnable()
    {
        _elapsed = 0f;
        transform.localScale = Vector3.zero;
    }

    private void Update()
    {
        _elapsed += Time.deltaTime;
        float t = time > 0f ? Mathf.Clamp01(_elapsed / time) : 1f;
        if (easeType == EaseType.OutQuad) t = 1f - (1f - t) * (1f - t);
        transform.localScale = Vector3.one * t;
    }
}

/// <summary>Shows the interact key's sprite on its text when enabled.</summary>
public class InputIcon : MonoBehaviour
{
    private void OnEnable()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        InputSpriteData sprites = SingletonAsset<InputSpriteData>.Instance;
        text.spriteAsset = sprites.keyboardSprites;
        text.text = sprites.GetSpriteTagFromInputPathKeyboard(CharacterInput.action_interact.bindings[0].effectivePath);
    }
}

public class LocalizedText : MonoBehaviour
{
    public enum Language { English, Russian }

    public static Language CURRENT_LANGUAGE = Language.English;
}

public class InputSpriteData : SingletonAsset<InputSpriteData>
{
    private const string KeyboardPrefix = "<Keyboard>/";
    private static readonly HashSet<string> NamedKeys = new HashSet<string> { "space", "enter", "tab", "escape", "leftShift", "leftCtrl", "leftAlt" };

    public TMP_SpriteAsset keyboardSprites = new TMP_SpriteAsset { name = "KeyboardSprites" };

    /// <summary>The sprite tag of a keyboard key that has a sprite (letters, digits, a few named keys), else empty.</summary>
    public string GetSpriteTagFromInputPathKeyboard(string path)
    {
        if (path == null || !path.StartsWith(KeyboardPrefix)) return "";
        string key = path.Substring(KeyboardPrefix.Length);
        bool has = (key.Length == 1 && char.IsLetterOrDigit(key[0])) || NamedKeys.Contains(key);
        return has ? $"<sprite name=\"{key}\">" : "";
    }
}

/// <summary>Keeps a log of messages and shows them on its text.</summary>
public class PlayerConnectionLog : MonoBehaviour
{
    public Color userColor = new Color(0.3f, 0.75f, 1f);
    public readonly List<string> messages = new List<string>();
    private TMP_Text _text;

    private void Awake()
    {
        _text = GetComponentInChildren<TMP_Text>(true);
        messages.Clear();
        Show();
    }

    public void AddMessage(string message)
    {
        messages.Add(message);
        Show();
    }

    public string GetColorTag(Color color) => $"<color=#{Hex(color.r)}{Hex(color.g)}{Hex(color.b)}>";

    private static string Hex(float channel) => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f).ToString("X2");

    private void Show()
    {
        if (_text != null) _text.text = string.Join("\n", messages);
    }
}

/// <summary>One slider per room player, made from the (inactive) slider prefab, one row below the other.</summary>
public class AudioLevels : MonoBehaviour
{
    private const float RowHeight = 50f;

    public AudioLevelSlider sliderPrefab;
    public List<AudioLevelSlider> sliders = new List<AudioLevelSlider>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (sliderPrefab == null) return;
        Player[] players = PhotonNetwork.PlayerList;
        while (sliders.Count < players.Length)
        {
            AudioLevelSlider slider = Instantiate(sliderPrefab, sliderPrefab.transform.parent);
            ((RectTransform)slider.transform).anchoredPosition =
                ((RectTransform)sliderPrefab.transform).anchoredPosition + Vector2.down * RowHeight * sliders.Count;
            sliders.Add(slider);
        }
        for (int i = 0; i < sliders.Count; i++)
        {
            bool used = i < players.Length;
            sliders[i].player = used ? players[i] : null;
            if (sliders[i].gameObject.activeSelf != used) sliders[i].gameObject.SetActive(used);
        }
    }
}

public class AudioLevelSlider : MonoBehaviour
{
    public Player player;
    public PlayerUI m_PlayerUI;
    public Image icon;
}

namespace Peak.UI
{
    public class PlayerUI : MonoBehaviour
    {
        public Image playerAvatar;
    }

    public class KickButton : MonoBehaviour { }
}

namespace Zorro.Core
{
    /// <summary>A value or none.</summary>
    public readonly struct Optionable<T>
    {
        private Optionable(T value)
        {
            Value = value;
            IsSome = true;
        }

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T>(value);
        public bool IsSome { get; }
        public T Value { get; }
    }

    /// <summary>The one asset of its type, made when first asked for.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = CreateInstance<T>();
                return _instance;
            }
        }
    }
}
