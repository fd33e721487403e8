/*
 * Keeps one SpoolProp clone for each character in the hold-pose table, built from an inactive
 * template that copies the game spool's visual hierarchy. On every call Render places each prop
 * between the character's hands and tints it to the held link's team colour. It then destroys
 * props whose character is gone, now holds a real item, or has left the pose table. TryGetRopeExit
 * gives callers a prop's rope points, and Clear destroys the live props but keeps the template.
 */
using System.Collections.Generic;
using UnityEngine;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Links;
using Velvinex.Core.Links;

namespace Velvinex.Plugin.Visual;

// One prop per character posed holding the game's spool.
public sealed class SpoolProps(Transform root, VanillaRopeSpool spool,
    RopeHoldPoses poses, LinkRegistry registry, LinkColors colors, PelrirexConfig config)
{
    private const string TemplateName = "Velvinex Spool Template";
    private const string PropName = "Velvinex Spool";
    private const string RightHandPoint = "Hand_R";
    private const string LeftHandPoint = "Hand_L";
    private const float HalfWeight = 0.5f;

    private SpoolProp? _template;   // kept inactive and only cloned
    private readonly RopeRecolor _recolor = new();
    private readonly List<MeshRenderer> _renderers = [];
    private readonly Dictionary<Character, SpoolProp> _props = new();
    private readonly List<Character> _released = [];

    public void Render()
    {
        // Without the game's spool item nothing is placed, and existing props stay as they are
        // until a later call gets past this check.
        if (spool.Item == null)
            return;

        foreach (var (character, holdPose) in poses.Poses)
        {
            // A destroyed character, or one holding a real item, gets no placement; RemoveReleased
            // then drops any prop it had.
            if (character == null || character.data.currentItem != null)
                continue;

            if (!_props.TryGetValue(character, out var prop))
            {
                prop = Spawn();
                _props.Add(character, prop);
            }

            var rotation = Quaternion.LookRotation(character.data.lookDirection, character.data.lookDirection_Up);
            // The grip is the midpoint of the two hand bodyparts, so hands at x=0 and x=0.4 give a
            // grip at x=0.2.
            var grip = (character.GetBodypart(BodypartType.Hand_R).transform.position
                      + character.GetBodypart(BodypartType.Hand_L).transform.position) * HalfWeight;
            prop.Place(grip, rotation, holdPose.SpoolAngle);
            // The colour follows the link held by the pose's actor id, not anything stored on the
            // character.
            Paint(prop, holdPose.Actor);
        }
        RemoveReleased();
    }

    public bool TryGetRopeExit(Character character, out Vector3 ropeBase, out Vector3 ropeStart)
    {
        if (_props.TryGetValue(character, out var prop))
        {
            ropeBase = prop.RopeBase;
            ropeStart = prop.RopeStart;
            return true;
        }
        ropeBase = Vector3.zero;
        ropeStart = Vector3.zero;
        return false;
    }

    public void Clear()
    {
        foreach (var prop in _props.Values)
            Object.Destroy(prop.gameObject);
        _props.Clear();
    }

    private void Paint(SpoolProp prop, int actor)
    {
        // A strength of zero or less, no held link, or no colour for that link each put the source
        // material back.
        if (config.RopeColor.Value <= 0f
            || !registry.TryGetHeld(actor, out var held)
            || !colors.TryGetColor(held, out var color))
        {
            prop.Unpaint();
            return;
        }

        // Skips the repaint when the prop already shows this colour; because IsPainted compares
        // the colour only, a change of strength alone does not repaint.
        if (!prop.IsPainted(color))
            prop.Paint(color, _recolor.For(prop.Source, color, config.RopeColor.Value));
    }

    private void RemoveReleased()
    {
        _released.Clear();
        // Characters are collected first and removed afterwards, since a Dictionary cannot be
        // changed while it is being enumerated.
        foreach (var (character, _) in _props)
            if (character == null || character.data.currentItem != null || !poses.Poses.ContainsKey(character))
                _released.Add(character!);
        foreach (var character in _released)
        {
            Object.Destroy(_props[character].gameObject);
            _props.Remove(character);
        }
    }

    private SpoolProp Spawn()
    {
        // The template is built on the first spawn and then reused; Unity's null check also treats
        // a destroyed template as missing, so it gets rebuilt.
        if (_template == null)
            _template = BuildTemplate();
        var copy = Object.Instantiate(_template, root);
        copy.name = PropName;
        // The template stays inactive, so each clone has to be switched on.
        copy.gameObject.SetActive(true);
        return copy;
    }

    private SpoolProp BuildTemplate()
    {
        var original = spool.Spool;
        // The grip centre is measured on the original, where the hand points still exist, because
        // the copy leaves them out.
        var gripCenter = GripCenter(original.transform);
        Transform? wheel = null, ropeStart = null, ropeBase = null;
        // CopyVisual appends each mesh renderer it copies to this shared list, so the list is
        // emptied before every build.
        _renderers.Clear();
        var copy = CopyVisual(original.transform, root,
            original, ref wheel, ref ropeStart, ref ropeBase);
        copy.name = TemplateName;
        copy.SetActive(false);
        var prop = copy.AddComponent<SpoolProp>();
        prop.Initialize(wheel!, ropeStart!, ropeBase!, gripCenter, _renderers.ToArray());
        return prop;
    }

    // Centre of the authored hand points, in the spool's local space.
    private Vector3 GripCenter(Transform spool)
    {
        var sum = Vector3.zero;
        int count = 0;
        foreach (var point in spool.GetComponentsInChildren<Transform>(true))
            if (point.name == RightHandPoint || point.name == LeftHandPoint)
            {
                sum += spool.InverseTransformPoint(point.position);
                count++;
            }
        // With no hand points the grip centre is the spool's origin; with both, it is the midpoint
        // of their local positions.
        return count == 0 ? Vector3.zero : sum / count;
    }

    // Everything but the hand points.
    private GameObject CopyVisual(Transform source, Transform parent, RopeSpool spool,
        ref Transform? wheel, ref Transform? ropeStart, ref Transform? ropeBase)
    {
        // Only the transform, the layer, the mesh and the renderer are copied, so no other
        // components of the original come across.
        var copy = new GameObject(source.name) { layer = source.gameObject.layer };
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = source.localPosition;
        copy.transform.localRotation = source.localRotation;
        copy.transform.localScale = source.localScale;
        // A mesh is copied only when both a filter and a renderer are present; the new renderer
        // keeps the source's shared materials and enabled state.
        if (source.TryGetComponent<MeshFilter>(out var filter)
            && source.TryGetComponent<MeshRenderer>(out var renderer))
        {
            copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var painted = copy.AddComponent<MeshRenderer>();
            painted.sharedMaterials = renderer.sharedMaterials;
            painted.enabled = renderer.enabled;
            _renderers.Add(painted);
        }
        // The copy of each marked source transform is returned through the ref parameters, which
        // maps the game spool's wheel and rope points onto the clone.
        if (source == spool.ropeSpoolTf)
            wheel = copy.transform;
        if (source == spool.ropeStart)
            ropeStart = copy.transform;
        if (source == spool.ropeBase)
            ropeBase = copy.transform;

        // Hand points are skipped together with everything beneath them.
        foreach (Transform child in source)
            if (child.name != RightHandPoint && child.name != LeftHandPoint)
                CopyVisual(child, copy.transform, spool, ref wheel, ref ropeStart, ref ropeBase);
        // The active state is set after the children are built and matches the source's own flag.
        copy.SetActive(source.gameObject.activeSelf);
        return copy;
    }
}
