/*
 * Makes the player semi-transparent for four seconds by replacing every skinned mesh material with
 * a transparent Standard-shader copy and fading its alpha. Begin either restarts the timer of a
 * component already on the player or adds one, records the original material arrays and builds the
 * copies. LateUpdate fades alpha down to 35% and back, and the component removes itself when time
 * is up or the player dies or teleports. OnDisable restores the original arrays and destroys the
 * copies.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlreLio.Runtime;

internal sealed class HunterCamouflage : MonoBehaviour
{
    private const float Seconds = 4f;
    private Player _player;
    private float _started;
    private readonly List<(SkinnedMeshRenderer Renderer, Material[] Materials)> _renderers = [];
    private readonly List<(Material Material, Color Color)> _materials = [];

    public static void Begin(Player player)
    {
        var active = player.GetComponent<HunterCamouflage>();
        // A repeat cast only resets the start time, so the existing copies are reused and the fade
        // ramps in again from full opacity.
        if (active != null) { active._started = Time.time; return; }
        active = player.gameObject.AddComponent<HunterCamouflage>();
        active._player = player; active._started = Time.time;
        var shader = Shader.Find("Standard");
        // If the shader is missing, the component still times out normally but no material is
        // changed and the player stays opaque.
        if (shader == null) return;
        foreach (var skinned in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var original = skinned.sharedMaterials;
            var copies = new Material[original.Length];
            active._renderers.Add((skinned, original));
            for (var i = 0; i < original.Length; i++)
            {
                // Null slots stay null in the copy array, so the renderer keeps the same slot
                // count.
                if (original[i] == null) continue;
                var color = original[i].HasProperty("_Color") ? original[i].GetColor("_Color") : Color.white;
                var copy = new Material(original[i]) { shader = shader, renderQueue = 3000 };
                // Mode 2 with SrcAlpha / OneMinusSrcAlpha blending, ZWrite off, the alpha-blend
                // keyword and render queue 3000 is the Standard shader's Fade setup.
                copy.SetFloat("_Mode", 2); copy.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                copy.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); copy.SetInt("_ZWrite", 0);
                copy.DisableKeyword("_ALPHATEST_ON"); copy.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                copy.EnableKeyword("_ALPHABLEND_ON"); copy.SetColor("_Color", color);
                copies[i] = copy;
                active._materials.Add((copy, color));
            }
            skinned.sharedMaterials = copies;
        }
    }

    private void LateUpdate()
    {
        var age = Time.time - _started;
        if (_player == null || _player.IsDead() || _player.IsTeleporting() || age >= Seconds)
        {
            Destroy(this);
            return;
        }
        // Ramps over the first and last quarter second: at age 0.1, fade is 0.4 and alpha is
        // multiplied by 0.74; at age 2 fade is 1 and alpha by 0.35; at age 3.9 back to 0.74.
        var fade = Mathf.Min(Mathf.Clamp01(age / .25f), Mathf.Clamp01((Seconds - age) / .25f));
        foreach (var item in _materials)
        {
            // Each frame starts from the color stored at Begin, so the multipliers never compound.
            var color = item.Color;
            color.a *= Mathf.Lerp(1f, .35f, fade);
            item.Material.SetColor("_Color", color);
        }
    }

    private void OnDisable()
    {
        // Original arrays are put back before the copies are destroyed, so renderers are not left
        // pointing at destroyed materials.
        foreach (var item in _renderers)
            if (item.Renderer != null) item.Renderer.sharedMaterials = item.Materials;
        foreach (var item in _materials)
            if (item.Material != null) Destroy(item.Material);
        _renderers.Clear(); _materials.Clear();
    }
}
