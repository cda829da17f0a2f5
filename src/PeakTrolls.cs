/*
 * Harmony patches and a reflection helper that connect the game to the plugin's prank state. A
 * campfire lighting resets the plugin's charges and shows a toast. Input sampling reads the static
 * swapMenuOpen and reverseUntil fields on Plugin: the prefix blanks input while the menu flag is
 * set, and the postfix mirrors controls until the deadline. GameReflection looks up private
 * members once and invokes them with boxed arguments.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakTrolls;

// Cached reflection into the game's private camera, Character and CharacterInput members.
internal static class GameReflection {
    /// <summary>
    /// Each lookup runs once when the class initializes. A member that is not found leaves a null
    /// field, and its wrapper then throws when called.
    /// </summary>
    static readonly FieldInfo camField = AccessTools.Field(typeof(MainCamera), "cam");
    static readonly MethodInfo warp = AccessTools.Method(typeof(Character), "WarpPlayer", new Type[] { typeof(Vector3), typeof(bool) });
    static readonly MethodInfo fall = AccessTools.Method(typeof(Character), "Fall", new Type[] { typeof(float), typeof(float) });
    static readonly MethodInfo force = AccessTools.Method(typeof(Character), "AddForce", new Type[] { typeof(Vector3), typeof(float), typeof(float) });
    static readonly MethodInfo resetInput = AccessTools.Method(typeof(CharacterInput), "ResetInput");
    static readonly MethodInfo pushAt = AccessTools.Method(typeof(Character), "AddForceAtPosition", new Type[] { typeof(Vector3), typeof(Vector3), typeof(float) });

    /// <summary>
    /// Returns null when MainCamera.instance is null, without trying Camera.main. Otherwise it
    /// prefers the private cam field and falls back to Camera.main.
    /// </summary>
    public static Transform GetCameraTransform() {
        MainCamera mc = MainCamera.instance;
        if (mc == null) return null;
        Camera cam = camField?.GetValue(mc) as Camera;
        return cam != null ? cam.transform : (Camera.main != null ? Camera.main.transform : null);
    }
    /// <summary>
    /// The second WarpPlayer argument is always true here.
    /// </summary>
    public static void Warp(Character c, Vector3 p) => warp.Invoke(c, new object[] { p, true });
    public static void Fall(Character c, float s, float shake) => fall.Invoke(c, new object[] { s, shake });
    public static void Force(Character c, Vector3 v, float a, float b) => force.Invoke(c, new object[] { v, a, b });
    public static void ResetInput(CharacterInput i) => resetInput.Invoke(i, null);
    public static void PushAt(Character c, Vector3 force, Vector3 point, float radius) => pushAt.Invoke(c, new object[] { force, point, radius });
}

[HarmonyPatch(typeof(Campfire), "Light_Rpc")]
static class CampfirePatch {
    static void Postfix() {
        // The null-conditional calls make the postfix do nothing if no plugin instance exists.
        Plugin.Instance?.ResetCharges();
        Plugin.Instance?.Toast("Campfire lit: powers recharged");
    }
}

[HarmonyPatch(typeof(CharacterInput), "Sample")]
static class InputPatch {
    /// <summary>
    /// Returning false skips the original Sample, so the input fields would keep last frame's
    /// values. Calling ResetInput first prevents that.
    /// </summary>
    static bool Prefix(CharacterInput __instance) {
        if (!Plugin.swapMenuOpen) return true;   // block movement while choosing a target
        GameReflection.ResetInput(__instance);
        return false;
    }
    static void Postfix(CharacterInput __instance) {
        // reverseUntil is an absolute time. With 12.0, a frame at 11.9 is reversed and one at 12.0
        // is not.
        if (Time.time < Plugin.reverseUntil) {   // reverse: flip movement and swap primary/secondary actions
            CharacterInput i = __instance;
            // Negation flips every axis, so forward becomes back and left becomes right.
            i.movementInput = -i.movementInput;
            (i.usePrimaryWasPressed, i.useSecondaryWasPressed) = (i.useSecondaryWasPressed, i.usePrimaryWasPressed);
            (i.usePrimaryIsPressed, i.useSecondaryIsPressed) = (i.useSecondaryIsPressed, i.usePrimaryIsPressed);
            (i.usePrimaryWasReleased, i.useSecondaryWasReleased) = (i.useSecondaryWasReleased, i.usePrimaryWasReleased);
        }
    }
}
