/*
 * Detects once whether the BetterUI plugin is loaded, and restyles UI roots only when it is.
 * Detection reads the BepInEx Chainloader plugin table through reflection. ApplyCanvas gives a
 * root its own high-order canvas. FitToScreen lays a rect out in a 1920x1080 reference space,
 * cancels the parent's scale and centers it on the screen. ScaleInParent and CenterOnScreen are
 * helpers that ignore the loaded flag.
 */
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine.UI;

namespace AlreLio.Compatibility;

/// <summary>
/// Keeps all display-only skill surfaces HD while BetterUI is loaded. A pure
/// BetterUI screen is 1920x1080; any other resolution adds symmetric letters or
/// pillars rather than adapting this always-on compatibility HUD.
/// </summary>
internal static class BetterUiCompatibility
{
    internal const string PluginGuid = "com.mikesmithdev.valheim.betterui";
    internal static readonly bool IsLoaded;

    /// <summary>
    /// Uses the smaller axis ratio so the whole 1920x1080 box fits: 2560x1080 gives min(1.333, 1.0)
    /// = 1.0. The result is floored at 0.01 so FitToScreen never divides by zero.
    /// </summary>
    internal static float ScreenScale =>
        Mathf.Max(0.01f, Mathf.Min(Screen.width / 1920f, Screen.height / 1080f));

    static BetterUiCompatibility()
    {
        // If the property is missing or its value is not an IDictionary, plugins is null and
        // IsLoaded stays false.
        var plugins = typeof(Chainloader).GetProperty("PluginInfos", BindingFlags.Static | BindingFlags.Public)
            ?.GetValue(null) as IDictionary;
        IsLoaded = plugins != null && plugins.Contains(PluginGuid);
    }

    internal static void ApplyCanvas(GameObject root, bool interactive)
    {
        if (!IsLoaded) return;
        var canvas = root.GetComponent<Canvas>() ?? root.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        // Order 99 draws this canvas above canvases with lower sorting orders. A raycaster is
        // added only for interactive roots, so only they receive clicks.
        canvas.sortingOrder = 99;
        if (interactive && root.GetComponent<GraphicRaycaster>() == null)
            root.AddComponent<GraphicRaycaster>();
    }

    internal static Vector3 ScaleInParent(Transform parent, float scale)
    {
        var lossy = parent.lossyScale;
        // Divides by the absolute parent world scale so the child ends up at exactly scale in
        // world terms. For example, a parent lossy scale of 0.5 and a scale of 1 give a local
        // scale of 2.
        return new Vector3(scale / Mathf.Max(0.0001f, Mathf.Abs(lossy.x)),
            scale / Mathf.Max(0.0001f, Mathf.Abs(lossy.y)), 1.0f);
    }

    internal static void CenterOnScreen(RectTransform rect)
    {
        var parent = rect.parent as RectTransform;
        if (parent == null) return;
        var parentCanvas = parent.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the screen-to-local conversion, while other
        // render modes use the canvas world camera.
        Camera? camera = parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? parentCanvas.worldCamera : null;
        // If the conversion fails, the position is left as it was; z is always kept.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,
            new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), camera, out var local))
            rect.localPosition = new Vector3(local.x, local.y, rect.localPosition.z);
    }

    internal static void FitToScreen(RectTransform rect)
    {
        if (!IsLoaded || rect.parent == null) return;
        var scale = ScreenScale;
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one * 0.5f;
        // Size is in reference units. A 2560x1440 screen gives scale 1.333 and size 1920x1080,
        // while a 2560x1080 screen gives scale 1 and a wider 2560x1080 rect.
        rect.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
        rect.localScale = ScaleInParent(rect.parent, scale);
        CenterOnScreen(rect);
    }
}
