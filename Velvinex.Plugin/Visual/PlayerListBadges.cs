/*
 * Keeps one badge row per player-list volume slider, created on first sight and reused afterwards.
 * Show walks the sliders, fills a shared colour buffer for each player's actor number and hands it
 * to that player's row. It then checks whether the badges run into the volume icon or the kick
 * button. Forget drops all rows and warnings, so the next Show builds fresh rows.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Peak.UI;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>Carabiner badges in the player list, one row per player.</summary>
public sealed class PlayerListBadges
{
    private readonly LinkColors _colors;
    private readonly Sprite _sprite;
    private readonly ManualLogSource _log;
    private readonly Dictionary<AudioLevelSlider, LinkBadgeRow> _rows = new Dictionary<AudioLevelSlider, LinkBadgeRow>();
    private readonly HashSet<AudioLevelSlider> _warned = new HashSet<AudioLevelSlider>();
    private readonly List<Color> _buffer = new List<Color>();

    public PlayerListBadges(LinkColors colors, Sprite sprite, ManualLogSource log)
    {
        _colors = colors;
        _sprite = sprite;
        _log = log;
    }

    public void Forget()
    {
        _rows.Clear();
        _warned.Clear();
    }

    /// <summary>Only the sliders of players that are shown now.</summary>
    public void Show(AudioLevels levels, Material material)
    {
        foreach (AudioLevelSlider slider in levels.sliders)
        {
            // Sliders without a player, or hidden in the hierarchy, get no row and no update.
            if (slider.player == null || !slider.gameObject.activeInHierarchy)
            {
                continue;
            }

            LinkBadgeRow row = RowOf(slider, material);
            // One buffer serves every slider. The row copies the colours into its images straight
            // away, so the next fill leaves it unaffected.
            _colors.CollectFor(slider.player.ActorNumber, _buffer);
            row.Show(_buffer);
            ReportOverlap(slider, row);
        }
    }

    private LinkBadgeRow RowOf(AudioLevelSlider slider, Material material)
    {
        if (!_rows.TryGetValue(slider, out LinkBadgeRow row))
        {
            KickButton kick = slider.GetComponentInChildren<KickButton>(true);
            // Inactive children are searched too. When no kick button exists, the row skips the
            // kick overlap check.
            RectTransform kickRect = kick == null ? null : (RectTransform)kick.transform;
            row = new LinkBadgeRow(
                (RectTransform)slider.m_PlayerUI.playerAvatar.transform,
                slider.icon.rectTransform,
                kickRect,
                _sprite,
                material);
            _rows.Add(slider, row);
        }

        return row;
    }

    // Collisions are reported once per slider.
    private void ReportOverlap(AudioLevelSlider slider, LinkBadgeRow row)
    {
        if (_warned.Contains(slider))
        {
            return;
        }

        // The volume check uses the slider's icon rectangle, which was passed to the row as its
        // volume target.
        bool volume = row.OverlapsVolume;
        bool kick = row.OverlapsKick;
        if (!volume && !kick)
        {
            return;
        }

        // The slider is marked before logging, so an overlap that persists warns only once until
        // Forget clears the set.
        _warned.Add(slider);
        _log.LogWarning($"{nameof(PlayerListBadges)}: link badges of {slider.player.NickName} overlap volume {volume}, kick {kick}");
    }
}
