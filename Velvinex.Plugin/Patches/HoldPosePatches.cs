/*
 * Harmony postfixes keep a character posed with the rope spool while it has an entry in the
 * published hold poses and holds no item of its own. The animation update sets the idle blend, the
 * IK weights are forced to full, the item transform moves to the spool's default hold point, and
 * the IK hand targets go onto the spool's grips. Every patch checks TryGetSpool first, so the pose
 * stops as soon as the character equips a real item or leaves the pose table.
 */
using HarmonyLib;
using UnityEngine;

namespace Velvinex.Plugin.Patches;

[HarmonyPatch]
public static class HoldPosePatches
{
    private const string IdleParameter = "Idle";
    private static readonly int IdleHash = Animator.StringToHash(IdleParameter);

    [HarmonyPatch(typeof(CharacterAnimations), "Update"), HarmonyPostfix]
    public static void HoldSpoolIdle(CharacterAnimations __instance, Character ___character)
    {
        if (TryGetSpool(___character, out _))
            ___character.refs.animator.SetFloat(IdleHash, __instance.holdingItemIdleIndex);
    }

    // Turns the arm IK on while the spool is posed.
    [HarmonyPatch(typeof(CharacterAnimations), "HandleIK"), HarmonyPostfix]
    public static void EnableSpoolIK(Character ___character)
    {
        if (___character.refs.ikRight == null || !TryGetSpool(___character, out _))
            return;
        ___character.refs.ikRig.weight = 1f;
        ___character.refs.ikRight.weight = 1f;
        ___character.refs.ikLeft.weight = 1f;
    }

    // Places the item transform at the spool's default hold point, relative to the look direction.
    [HarmonyPatch(typeof(CharacterRagdoll), "SaveAdditionalTransformPositions"), HarmonyPostfix]
    public static void FollowSpoolHoldPoint(Character ___character)
    {
        if (!TryGetSpool(___character, out var spool))
            return;
        var data = ___character.data;
        // Rebuilds the spool's authored forward vector in the look frame: its z runs along the
        // look direction, its x along look-right and its y along look-up, so the spool turns with
        // the view.
        var forward = data.lookDirection * spool.defaultForward.z
                    + data.lookDirection_Right * spool.defaultForward.x
                    + data.lookDirection_Up * spool.defaultForward.y;
        ___character.refs.animationItemTransform.SetPositionAndRotation(
            ___character.refs.animationLookTransform.TransformPoint(spool.defaultPos),
            Quaternion.LookRotation(forward));
    }

    // Puts the IK hand targets on the spool's grips.
    [HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK"), HarmonyPostfix]
    public static void PlaceSpoolHands(Character ___character)
    {
        if (___character.refs.IKHandTargetLeft == null || !TryGetSpool(___character, out var spool))
            return;
        var refs = ___character.refs;
        refs.IKHandTargetRight.SetPositionAndRotation(refs.items.GetItemPosRight(spool), refs.items.GetItemRotRight(spool));
        refs.IKHandTargetLeft.SetPositionAndRotation(refs.items.GetItemPosLeft(spool), refs.items.GetItemRotLeft(spool));
    }

    private static bool TryGetSpool(Character character, out Item spool)
    {
        // The out value is set even when the result is false, and it is null when no spool is
        // published.
        spool = PelrirexHooks.Spool == null ? null! : PelrirexHooks.Spool.Item!;
        return spool != null && PelrirexHooks.HoldPoses != null
            && character.data.currentItem == null && PelrirexHooks.HoldPoses.ContainsKey(character);
    }
}
