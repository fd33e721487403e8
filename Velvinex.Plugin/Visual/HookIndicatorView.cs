/*
 * Builds a small HUD cluster beside the game's default reticle: a hook icon, a rounded metre count
 * below it and a retract hint to its left, all borrowing the reticle's material and the interact
 * text's font. Attach must run once before Show. Show is then called with the current hook state
 * to toggle visibility, choose the colour and update the number.
 */
using Velvinex.Plugin.Data;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Velvinex.Plugin.Visual;

/// <summary>Hook icon with its length in metres and a retract hint next to the reticle; its colour follows the hook state.</summary>
public sealed class HookIndicatorView
{
    private const string IndicatorName = "Velvinex Hook Indicator";
    private const string MetersName = "Velvinex Hook Meters";
    private const string RetractName = "Velvinex Hook Retract";
    private const float IconSize = 22f;
    private const float Offset = 26f;
    private const float MetersFontSize = 16f;
    private const float MetersWidth = 40f;
    private const float MetersHeight = 18f;

    private readonly Sprite _hookSprite;
    private readonly Sprite _retractSprite;
    private GameObject _root;
    private Image _icon;
    private Color _color;
    private TextMeshProUGUI _meters;
    private GameObject _retract;
    /// <summary>
    /// Starts at −1 so the first Show writes the text for any non-negative length.
    /// </summary>
    private int _shownMeters = -1;

    public HookIndicatorView(Sprite hookSprite, Sprite retractSprite)
    {
        _hookSprite = hookSprite;
        _retractSprite = retractSprite;
    }

    public bool Exists => _root != null;

    public void Attach(GUIManager gui)
    {
        RectTransform reticle = (RectTransform)gui.reticleDefault.transform;
        _root = new GameObject(IndicatorName, typeof(RectTransform));
        RectTransform rect = (RectTransform)_root.transform;
        rect.SetParent(reticle.parent, false);
        rect.anchorMin = reticle.anchorMin;
        rect.anchorMax = reticle.anchorMax;
        rect.pivot = reticle.pivot;
        // The root copies the reticle's anchors and pivot and is shifted 26 units left and down,
        // so the icon sits below-left of the reticle.
        rect.anchoredPosition = reticle.anchoredPosition + new Vector2(-Offset, -Offset);
        rect.sizeDelta = new Vector2(IconSize, IconSize);
        _color = gui.reticleColorDefault;
        _icon = AddImage(_root, _hookSprite, gui, _color);
        CreateMeters(gui, rect);
        CreateRetract(gui, rect);
        // Stays hidden until Show reports a placed hook.
        _root.SetActive(false);
    }

    public void Show(HookIndicatorState hook)
    {
        // SetActive is called only when the state changes.
        if (hook.Placed != _root.activeSelf)
        {
            _root.SetActive(hook.Placed);
        }

        if (!hook.Placed)
        {
            return;
        }

        // A locked hook takes precedence over one at maximum length. With neither, the icon keeps
        // the reticle's default colour read in Attach.
        Color color = hook.Locked
            ? PelrirexColors.HookLocked
            : hook.AtMax ? PelrirexColors.HookAtMax : _color;
        _icon.color = color;
        _meters.color = color;
        // The text is rebuilt only when the rounded whole metre changes; 3.6 and 4.4 both round to
        // 4, so the second value skips the assignment.
        int meters = Mathf.RoundToInt(hook.Meters);
        if (meters != _shownMeters)
        {
            _shownMeters = meters;
            _meters.text = meters.ToString();
        }

        // The retract hint needs both a locked hook and retraction, so retracting while unlocked
        // shows nothing.
        bool retracting = hook.Locked && hook.Retracting;
        if (retracting != _retract.activeSelf)
        {
            _retract.SetActive(retracting);
        }
    }

    private void CreateMeters(GUIManager gui, RectTransform parent)
    {
        GameObject meters = new GameObject(MetersName, typeof(RectTransform));
        RectTransform metersRect = (RectTransform)meters.transform;
        metersRect.SetParent(parent, false);
        // Vector2.down * 40 / 2 gives (0, −20), which centres the number 20 units below the icon's
        // centre.
        metersRect.anchoredPosition = Vector2.down * MetersWidth / 2f;
        metersRect.sizeDelta = new Vector2(MetersWidth, MetersHeight);
        _meters = meters.AddComponent<TextMeshProUGUI>();
        _meters.font = gui.interactNameText.font;
        _meters.fontSharedMaterial = gui.interactNameText.fontSharedMaterial;
        _meters.fontSize = MetersFontSize;
        _meters.alignment = TextAlignmentOptions.Center;
        _meters.textWrappingMode = TextWrappingModes.NoWrap;
        _meters.raycastTarget = false;
    }

    private void CreateRetract(GUIManager gui, RectTransform parent)
    {
        _retract = new GameObject(RetractName, typeof(RectTransform));
        RectTransform retractRect = (RectTransform)_retract.transform;
        retractRect.SetParent(parent, false);
        // Placed one icon width to the left, so the hint sits right beside the hook icon.
        retractRect.anchoredPosition = Vector2.left * IconSize;
        retractRect.sizeDelta = new Vector2(IconSize, IconSize);
        AddImage(_retract, _retractSprite, gui, PelrirexColors.HookLocked);
        _retract.SetActive(false);
    }

    private Image AddImage(GameObject target, Sprite sprite, GUIManager gui, Color color)
    {
        Image image = target.AddComponent<Image>();
        image.sprite = sprite;
        image.material = gui.reticleDefaultImage.material;
        image.color = color;
        image.preserveAspect = true;
        // Not a raycast target, so the indicator never catches UI clicks.
        image.raycastTarget = false;
        return image;
    }
}
