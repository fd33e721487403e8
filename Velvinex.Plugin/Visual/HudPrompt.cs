using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;

namespace Velvinex.Plugin.Visual;

/// <summary>One "[key] action" line copied from an Interact prompt, so the text and the key look identical.</summary>
public sealed class HudPrompt
{
    private const string KeyFallbackFormat = "[{0}]";

    private readonly GameObject _root;
    private readonly RectTransform _rect;
    private readonly TMP_Text _text;
    private readonly TMP_Text _key;
    private readonly Dictionary<string, string> _keyTags = new Dictionary<string, string>();

    public HudPrompt(GameObject vanilla, string name, ManualLogSource log)
    {
        // The copy goes under the same parent as the original, so it shares that group's layout
        // and look.
        _root = Object.Instantiate(vanilla, vanilla.transform.parent);
        _root.name = name;
        _rect = (RectTransform)_root.transform;
        // If several key icons exist, the last one found becomes the key text.
        foreach (InputIcon icon in _root.GetComponentsInChildren<InputIcon>(true))
        {
            _key = icon.GetComponent<TMP_Text>();
            // Its OnEnable rebinds the key and puts the text back.
            Object.DestroyImmediate(icon);
        }

        // Localisation would overwrite the text set here.
        foreach (LocalizedText localized in _root.GetComponentsInChildren<LocalizedText>(true))
        {
            Object.DestroyImmediate(localized);
        }

        // The copy may hold inactive lines too, so take the first active text that is not the key.
        foreach (TMP_Text text in _root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text != _key && text.gameObject.activeSelf)
            {
                _text = text;
                break;
            }
        }

        // Stays hidden until Show is called with a line.
        _root.SetActive(false);
        // Refuse rather than fail later: NRE inside the HUD event every frame after a game update moves things.
        if (_key == null || _text == null)
        {
            // The prompt still exists but IsComplete is false, so every Show only hides it.
            log.LogWarning($"{nameof(HudPrompt)} {name}: interact prompt layout changed (key {_key != null}, text {_text != null}), prompt disabled");
        }
    }

    public bool Exists => _root != null;

    public bool IsComplete => _key != null && _text != null;

    public void Show(HudPromptLine line)
    {
        // A null text hides the line instead of showing a key with no action.
        if (!IsComplete || line.Text == null)
        {
            Hide();
            return;
        }

        // The sprite asset must be on the KEY, or it shows as white boxes.
        _key.spriteAsset = SingletonAsset<InputSpriteData>.Instance.keyboardSprites;
        // The sprite tag renders the key cap, with the readable key name only as fallback.
        _key.text = KeyTag(line.KeyPath);
        // The action text is set after the key.
        _text.text = line.Text;
        _root.SetActive(true);
    }

    public void Hide()
    {
        _root.SetActive(false);
    }

    /// <summary>Removes the copy from its group's layout, so its own text does not push a sibling line around.</summary>
    public void LeaveLayout()
    {
        _root.AddComponent<LayoutElement>().ignoreLayout = true;
    }

    public void PlaceRightOf(HudPrompt other, float gap)
    {
        // Placement is skipped when either prompt lacks its key or text.
        if (IsComplete && other.IsComplete)
        {
            // This prompt's key starts right after the other prompt's action text.
            HudPlacement.RightOf(other._rect, other._text, _rect, _key, gap);
        }
    }

    // Each key path is looked up once and memoised.
    private string KeyTag(string path)
    {
        // The cache is per prompt and also keeps the bracketed fallback, so a missing sprite is
        // looked up only once.
        if (_keyTags.TryGetValue(path, out string tag))
        {
            return tag;
        }

        tag = SingletonAsset<InputSpriteData>.Instance.GetSpriteTagFromInputPathKeyboard(path);
        // A key with no sprite falls back to its readable name in brackets, without the device.
        if (string.IsNullOrEmpty(tag))
        {
            tag = string.Format(KeyFallbackFormat, InputControlPath.ToHumanReadableString(
                path,
                InputControlPath.HumanReadableStringOptions.OmitDevice));
        }

        _keyTags[path] = tag;
        return tag;
    }
}
