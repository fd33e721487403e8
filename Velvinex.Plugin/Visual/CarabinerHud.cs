/*
 * Builds extra HUD pieces by copying parts of the game's GUIManager: a carabiner reticle, a link
 * prompt, pull and unwind prompts, and a second name label for the rope partner. Attach creates
 * them once, and Show updates them each time it is called. Show needs every piece to exist and
 * does nothing otherwise. The partner label tints the game's own name text while shown and
 * restores its saved colour when hidden.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// The carabiner reticle, the link, pull and unwind prompts, and the rope partner's name, built
/// from the game's own HUD pieces.
/// </summary>
public sealed class CarabinerHud
{
    private const string ReticleName = "Velvinex Carabiner Reticle";
    private const string PromptName = "Velvinex Link Prompt";
    private const string PullPromptName = "Velvinex Pull Prompt";
    private const string UnwindPromptName = "Velvinex Unwind Prompt";
    private const string PartnerName = "Velvinex Rope Partner";

    /// <summary>
    /// Name of the ScaleOnEnable field read and written through reflection in CopyPulse.
    /// </summary>
    private const string PulseEaseField = "easeType";

    /// <summary>
    /// The reticle is a square of this many units; PairGap and PartnerGap are the horizontal
    /// spacings beside the pull prompt and the name text.
    /// </summary>
    private const float ReticleSize = 48f;
    private const float PairGap = 40f;
    private const float PartnerGap = 16f;

    private readonly Sprite _sprite;
    private readonly HookIndicatorView _hookIndicator;
    private readonly ManualLogSource _log;

    private GameObject _reticle;
    private HudPrompt _prompt;
    private HudPrompt _pullPrompt;
    private HudPrompt _unwindPrompt;
    private GameObject _vanillaPrompt;
    private TMP_Text _ropeName;
    /// <summary>
    /// The name text's colour at Attach, restored whenever the partner label is hidden.
    /// </summary>
    private Color _ropeNameColor;
    private TMP_Text _partner;

    public CarabinerHud(Sprite sprite, HookIndicatorView hookIndicator, ManualLogSource log)
    {
        _sprite = sprite;
        _hookIndicator = hookIndicator;
        _log = log;
    }

    public GameObject Reticle => _reticle;

    public void Attach(GUIManager gui)
    {
        CreateReticle(gui);
        _vanillaPrompt = gui.interactPromptPrimary;
        _prompt = new HudPrompt(_vanillaPrompt, PromptName, _log);
        _pullPrompt = new HudPrompt(_vanillaPrompt, PullPromptName, _log);
        _unwindPrompt = new HudPrompt(_vanillaPrompt, UnwindPromptName, _log);
        // Placed by hand beside the pull prompt, so kept out of the layout.
        _unwindPrompt.LeaveLayout();
        CreatePartner(gui);
        _hookIndicator.Attach(gui);
    }

    public void Show(
        GUIManager gui,
        bool showReticle,
        HudPromptLine prompt,
        HudPromptLine pullPrompt,
        HudPromptLine unwindPrompt,
        string partner,
        Color partnerColor,
        HookIndicatorState hook)
    {
        // Unity's == treats destroyed objects as null, so a torn-down HUD makes Show do nothing
        // until Attach builds new pieces.
        if (_reticle == null || !_prompt.Exists || !_pullPrompt.Exists || !_unwindPrompt.Exists || _partner == null || !_hookIndicator.Exists) return;

        _hookIndicator.Show(hook);
        // The reticle is only pushed to the game when asked for; otherwise the game's own choice
        // stands.
        if (showReticle) gui.SetReticle(_reticle);
        _prompt.Show(prompt);
        ShowPair(pullPrompt, unwindPrompt);
        ShowPartner(partner, partnerColor);
    }

    /// <summary>
    /// A new reticle placed where the game's default one sits, using its material and colour,
    /// and pulsing like the rope reticle.
    /// </summary>
    private void CreateReticle(GUIManager gui)
    {
        RectTransform vanilla = (RectTransform)gui.reticleDefault.transform;
        _reticle = new GameObject(ReticleName, typeof(RectTransform));
        RectTransform rect = (RectTransform)_reticle.transform;
        rect.SetParent(vanilla.parent, false);
        rect.anchorMin = vanilla.anchorMin;
        rect.anchorMax = vanilla.anchorMax;
        rect.pivot = vanilla.pivot;
        rect.anchoredPosition = vanilla.anchoredPosition;
        rect.sizeDelta = new Vector2(ReticleSize, ReticleSize);

        Image image = _reticle.AddComponent<Image>();
        image.sprite = _sprite;
        image.material = gui.reticleDefaultImage.material;
        image.color = gui.reticleColorDefault;
        image.preserveAspect = true;
        image.raycastTarget = false;

        // Starts inactive and is registered in the game's reticle list alongside its own reticles.
        CopyPulse(gui.reticleRope, _reticle);
        _reticle.SetActive(false);

        gui.reticleList.Add(_reticle);
        if (_sprite == null)
            _log.LogWarning("CarabinerHud: carabiner sprite is missing, reticle will be blank");
    }

    private void CopyPulse(GameObject vanilla, GameObject target)
    {
        ScaleOnEnable pulse = vanilla.GetComponent<ScaleOnEnable>();
        if (pulse == null)
        {
            _log.LogWarning("CarabinerHud: vanilla reticle has no ScaleOnEnable, carabiner reticle will not pulse");
            return;
        }
        ScaleOnEnable copy = target.AddComponent<ScaleOnEnable>();
        copy.time = pulse.time;
        FieldInfo ease = AccessTools.Field(typeof(ScaleOnEnable), PulseEaseField);
        // The ease setting is copied through reflection; time is copied directly.
        ease.SetValue(copy, ease.GetValue(pulse));
    }

    // A copy of the game's interact name text, shown beside the original.
    private void CreatePartner(GUIManager gui)
    {
        _ropeName = gui.interactNameText;
        _ropeNameColor = _ropeName.color;
        // Instantiate copies the text and its GameObject under the same parent as the original.
        _partner = Object.Instantiate(_ropeName, _ropeName.transform.parent);
        _partner.name = PartnerName;

        // Otherwise localisation would overwrite the text.
        foreach (LocalizedText localized in _partner.GetComponentsInChildren<LocalizedText>(true))
            Object.DestroyImmediate(localized);
        // Kept out of the parent's layout, since HudPlacement positions it by hand.
        _partner.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        _partner.raycastTarget = false;
        _partner.gameObject.SetActive(false);
    }

    /// <summary>The pull prompt in its own place; the unwind prompt to its right, only while
    /// both have text.</summary>
    private void ShowPair(HudPromptLine pull, HudPromptLine unwind)
    {
        _pullPrompt.Show(pull);
        // Unwind shows only when both lines have text: pull text with null unwind text hides the
        // unwind prompt, and pull's own Show runs either way.
        if (pull.Text == null || unwind.Text == null)
        {
            _unwindPrompt.Hide();
            return;
        }

        _unwindPrompt.Show(unwind);
        _unwindPrompt.PlaceRightOf(_pullPrompt, PairGap);
    }

    // Shown only while the game's prompt and name text are; tints the name to match the partner.
    private void ShowPartner(string partner, Color color)
    {
        // An empty partner, a hidden game prompt or hidden name text all hide the label and
        // restore the name colour.
        if (string.IsNullOrEmpty(partner) || !_vanillaPrompt.activeSelf || !_ropeName.gameObject.activeInHierarchy)
        {
            _partner.gameObject.SetActive(false);
            _ropeName.color = _ropeNameColor;
            return;
        }

        // Both the game's name text and the partner label take the partner colour, then the label
        // is placed PartnerGap to the right.
        _ropeName.color = color;
        _partner.text = partner;
        _partner.color = color;
        _partner.gameObject.SetActive(true);
        HudPlacement.RightOf(_ropeName.rectTransform, _ropeName, _partner.rectTransform, _partner, PartnerGap);
    }
}
