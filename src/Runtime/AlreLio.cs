/*
 * Drives skill visual effects and passive combat procs. The presentation components attach to a
 * player, the main camera or a spawned effect instance. Each one animates in LateUpdate, destroys
 * itself after a fixed time and puts back what it changed in OnDisable. The lookup classes map
 * skill ids to BaseVisualBlueprint layers, and the Present methods switch on those layer keys.
 * PassiveCombatHooks wraps Character.Damage with a Harmony prefix and postfix, turns qualifying
 * hits into PassiveSkillEvents, and answers them with extra damage through ApplyProc, which sets a
 * thread-static flag so the proc hits raise no further events.
 */
using BepInEx;
using BepInEx.Configuration;
using AlreLio.Compatibility;
using AlreLio.Combat;
using AlreLio.Tree;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlreLio.Runtime {
/// <summary>
/// Jitters the player's animated visual child toward nearby targets for a short burst while
/// speeding up its animator, then restores both.
/// </summary>
internal sealed class MythicRoguePresentation : MonoBehaviour {
    public static void Begin(Player player, string id) {
        // Returns early if a burst is already running, so a repeated cast neither stacks offsets
        // nor overwrites the saved origin and speed.
        if (player.GetComponent<MythicRoguePresentation>() != null) return;
        var animator = player.GetComponentInChildren<Animator>();
        // The animator must sit on a child with a parent, because offsets are applied in that
        // parent's local space; moving the player root itself would move the real character.
        if (animator == null || animator.transform == player.transform || animator.transform.parent == null) return;
        // Targets are sampled once at start, within 7 units and a 180 degree arc, so targets that
        // move later keep their original offset directions.
        var targets = BaseSkillCombat.MeleeTargets(player, 7f, 180f);
        var component = player.gameObject.AddComponent<MythicRoguePresentation>();
        component._animator = animator; component._visual = animator.transform; component._origin = component._visual.localPosition; component._speed = animator.speed; component._started = Time.time;
        // The saved speed is multiplied by 3 for the duelist rank3.4 id and by 2 for any other id.
        animator.speed = component._speed * (id == "rogue_duelist.rank3.4" ? 3f : 2f);
        // At least one slot is kept, so the modulo in LateUpdate never divides by zero and, with
        // no targets, the visual lunges along the player's forward.
        component._offsets = new Vector3[Mathf.Max(1, targets.Count)];
        for (int i = 0; i < component._offsets.Length; i++) {
            var direction = targets.Count == 0 ? player.transform.forward : targets[i].transform.position - player.transform.position;
            // Each direction is clamped to 2 units before conversion; a target 6 units away gives
            // a 2-unit offset along that line.
            component._offsets[i] = component._visual.parent.InverseTransformVector(Vector3.ClampMagnitude(direction, 2f));
        }
    }
    private Animator _animator; private Transform _visual; private Vector3 _origin; private Vector3[] _offsets; private float _speed, _started;
    private void LateUpdate() {
        if (_visual == null || _animator == null) { Destroy(this); return; }
        float age = Time.time - _started;
        // Switches offsets 12 times a second; with 3 targets at age 0.3 the index is floor(3.6) %
        // 3 = 0.
        int copy = Mathf.FloorToInt(age * 12f) % _offsets.Length;
        // The sine at 32 rad/s swings the visual out toward the target and back past the origin by
        // the same distance.
        _visual.localPosition = _origin + _offsets[copy] * Mathf.Sin(age * 32f);
        // After 1.4 seconds the component is destroyed, and OnDisable puts the position and
        // animator speed back.
        if (age >= 1.4f) Destroy(this);
    }
    private void OnDisable() { if (_visual != null) _visual.localPosition = _origin; if (_animator != null) _animator.speed = _speed; }
    /// <summary>
    /// Recolors and reshapes a spawned effect according to its layer key; index gives repeated
    /// haste layers different rotations.
    /// </summary>
    public static void Present(GameObject instance, string key, int index = 0) {
        bool black = key == "nightreaper_black" || key == "nightreaper_darkness";
        bool haste = key.StartsWith("swordsaint_");
        // Checked in order: the two black keys get near-black, swordsaint keys near-white, crimson
        // red, and every other key violet.
        Color color = black ? new Color(0.005f, 0.003f, 0.01f, 0.9f) : haste ? new Color(0.95f, 0.98f, 1f, 0.9f) : key == "nightreaper_crimson" ? new Color(0.9f, 0.005f, 0.025f, 1f) : new Color(0.65f, 0.01f, 1f, 0.85f);
        RogueVisualPresentation.Tint(instance, color, haste || key == "nightreaper_darkness");
        // Multiplies the existing scale, so presenting the same instance twice compounds the
        // growth.
        instance.transform.localScale *= haste ? 2f : 3f;
        if (haste) {
            // Each step of index adds 35, 55 and 70 degrees on the three axes; index 2 adds (70,
            // 110, 140).
            instance.transform.rotation *= Quaternion.Euler(index * 35f, index * 55f, index * 70f);
            foreach (var trail in instance.GetComponentsInChildren<TrailRenderer>(true)) {
                // Inactive trails are included by the search and forced on, tinted with the same
                // color at both ends.
                trail.gameObject.SetActive(true); trail.enabled = true; trail.emitting = true; trail.startColor = color; trail.endColor = color;
            }
            foreach (var effect in instance.GetComponentsInChildren<ParticleSystem>(true)) {
                var emission = effect.emission; emission.rateOverTime = 100f;
                var shape = effect.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = 1.5f;
            }
        }
        if (key == "voidwalker_shatter" || key == "voidwalker_screen") {
            foreach (var effect in instance.GetComponentsInChildren<ParticleSystem>(true)) {
                // Existing particles are cleared before the change; a negative start speed sends
                // new particles from the 3-unit sphere inward toward its center.
                effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = effect.main; main.startSpeed = -8f; main.startLifetime = 1f;
                var shape = effect.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 3f;
                effect.Play(true);
            }
        }
        if (key == "voidwalker_ring") GladiatorRoarPresentation.Begin(instance);
    }
}
/// <summary>
/// Maps the three rogue rank3.4 ids to blueprints; any other id yields null and false.
/// </summary>
internal static class MythicRogueSkillVisuals {
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint) {
        blueprint = id switch {
            "rogue_assassin.rank3.4" => new BaseVisualBlueprint("attack_knives", "DaggerStab", 0f, false,
                new BaseVisualLayer("nightreaper_darkness", BaseVisualAnchor.ScreenEdges, 1.5f),
                new BaseVisualLayer("nightreaper_black", BaseVisualAnchor.Impact, 1.5f),
                new BaseVisualLayer("nightreaper_crimson", BaseVisualAnchor.Impact, 1.5f)),
            "rogue_duelist.rank3.4" => new BaseVisualBlueprint("attack_knives", "DaggerStab", 0f, false,
                new BaseVisualLayer("swordsaint_cuts", BaseVisualAnchor.Impact, 1.5f), new BaseVisualLayer("swordsaint_cuts", BaseVisualAnchor.Impact, 1.5f),
                new BaseVisualLayer("swordsaint_cuts", BaseVisualAnchor.Impact, 1.5f), new BaseVisualLayer("swordsaint_cuts", BaseVisualAnchor.Impact, 1.5f),
                new BaseVisualLayer("swordsaint_sparks", BaseVisualAnchor.Impact, 1.5f)),
            "rogue_trickster.rank3.4" => new BaseVisualBlueprint("staff_cast", "StaffCast", 0f, false,
                new BaseVisualLayer("voidwalker_shatter", BaseVisualAnchor.Center, 2f), new BaseVisualLayer("voidwalker_ring", BaseVisualAnchor.Center, 2f),
                new BaseVisualLayer("voidwalker_screen", BaseVisualAnchor.ScreenEdges, 1f)),
            _ => null
        };
        return blueprint != null;
    }
}
/// <summary>
/// Has two modes chosen by _shake: on the main camera it shakes the view, and on aegis effect
/// instances it optionally spins and pulses the particle color.
/// </summary>
internal sealed class MythicWarriorPresentation : MonoBehaviour {
    private bool _shake, _spin; private float _started; private Transform _camera; private Vector3 _lastOffset; private ParticleSystem[] _particles;
    public static void Shake() {
        // Skips when there is no main camera or a shake is already running, so overlapping calls
        // never add a second offset.
        if (Camera.main == null || Camera.main.GetComponent<MythicWarriorPresentation>() != null) return;
        var component = Camera.main.gameObject.AddComponent<MythicWarriorPresentation>(); component._shake = true; component._camera = Camera.main.transform; component._started = Time.time;
    }
    public static void Present(GameObject instance, string key) {
        bool red = key.StartsWith("immortal_");
        RogueVisualPresentation.Tint(instance, red ? new Color(0.9f, 0.01f, 0.03f, 1f) : new Color(1f, 0.7f, 0.12f, 0.6f), !red);
        // Eruption gets an absolute, tall scale, while arcs multiply the existing scale by 5.
        if (key == "immortal_eruption") instance.transform.localScale = new Vector3(5f, 8f, 5f);
        if (key == "immortal_arcs") { instance.transform.localScale *= 5f; GladiatorRoarPresentation.Begin(instance); }
        if (key == "conqueror_stone") instance.transform.localScale = new Vector3(2f, 0.4f, 2f);
        if (key == "conqueror_pillar") instance.transform.localScale = new Vector3(0.7f, 5f, 0.7f);
        if (key == "aegis_dome" || key == "aegis_shards") {
            instance.transform.localScale *= 3f; var component = instance.AddComponent<MythicWarriorPresentation>();
            component._particles = instance.GetComponentsInChildren<ParticleSystem>(true); component._spin = key == "aegis_shards"; component._started = Time.time;
        }
    }
    private void LateUpdate() {
        float age = Time.time - _started;
        if (_shake) {
            if (_camera == null) { Destroy(this); return; }
            // Removes last frame's offset before adding the new one so the camera never drifts;
            // amplitude 0.12 fades linearly to zero at age 1, e.g. at most 0.06 per axis at age
            // 0.5.
            _camera.position -= _lastOffset; _lastOffset = new Vector3(Mathf.Sin(age * 65f), Mathf.Cos(age * 53f), 0f) * (0.12f * Mathf.Clamp01(1f - age));
            // Ends after one second; OnDisable then subtracts the last applied offset.
            _camera.position += _lastOffset; if (age >= 1f) Destroy(this); return;
        }
        // Shards turn about the local Y axis at 120 degrees per second.
        if (_spin) transform.localRotation = Quaternion.Euler(0f, age * 120f, 0f);
        // Power moves between 0.6 and 1.0; |sin(4t)| repeats about every 0.79 seconds.
        float power = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(age * 4f));
        // Start color affects only newly emitted particles, so it is rewritten every frame through
        // SkillVfxFamilyTint.ResolveColor for this object.
        foreach (var effect in _particles) if (effect != null) { var main = effect.main; main.startColor = SkillVfxFamilyTint.ResolveColor(gameObject, new Color(power, power * 0.7f, 0.12f, 0.6f)); }
    }
    private void OnDisable() { if (_shake && _camera != null) _camera.position -= _lastOffset; }
}
internal static class MythicWarriorSkillVisuals {
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint) {
        // Gladiator spawns six stone and six pillar layers, all anchored on Fortification for 6
        // seconds.
        blueprint = id switch {
            "warrior_berserker.rank3.4" => new BaseVisualBlueprint("attack_sledge", "HammerSlam", 0f, false,
                new BaseVisualLayer("immortal_eruption", BaseVisualAnchor.Impact, 2f),
                new BaseVisualLayer("immortal_arcs", BaseVisualAnchor.Impact, 2f)),
            "warrior_gladiator.rank3.4" => new BaseVisualBlueprint("attack_sledge", "HammerSlam", 0f, false,
                new BaseVisualLayer("conqueror_stone", BaseVisualAnchor.Fortification, 6f), new BaseVisualLayer("conqueror_stone", BaseVisualAnchor.Fortification, 6f),
                new BaseVisualLayer("conqueror_stone", BaseVisualAnchor.Fortification, 6f), new BaseVisualLayer("conqueror_stone", BaseVisualAnchor.Fortification, 6f),
                new BaseVisualLayer("conqueror_stone", BaseVisualAnchor.Fortification, 6f), new BaseVisualLayer("conqueror_stone", BaseVisualAnchor.Fortification, 6f),
                new BaseVisualLayer("conqueror_pillar", BaseVisualAnchor.Fortification, 6f), new BaseVisualLayer("conqueror_pillar", BaseVisualAnchor.Fortification, 6f),
                new BaseVisualLayer("conqueror_pillar", BaseVisualAnchor.Fortification, 6f), new BaseVisualLayer("conqueror_pillar", BaseVisualAnchor.Fortification, 6f),
                new BaseVisualLayer("conqueror_pillar", BaseVisualAnchor.Fortification, 6f), new BaseVisualLayer("conqueror_pillar", BaseVisualAnchor.Fortification, 6f)),
            "warrior_protector.rank3.4" => new BaseVisualBlueprint("shield_fortify", "ShieldCast", 0f, false,
                new BaseVisualLayer("aegis_dome", BaseVisualAnchor.Body, 6f), new BaseVisualLayer("aegis_shards", BaseVisualAnchor.Body, 6f)),
            _ => null
        };
        return blueprint != null;
    }
}
/// <summary>
/// Carries a detached effect from start to end over 0.35 seconds, optionally driving the player's
/// forward_speed animator value along the way.
/// </summary>
internal sealed class PaladinRushPresentation : MonoBehaviour {
    /// <summary>
    /// Recolors particles, renderers and lights of an instance with one color resolved through
    /// SkillVfxFamilyTint.
    /// </summary>
    public static void TintHoly(GameObject instance) {
        var color = SkillVfxFamilyTint.ResolveColor(instance, new Color(1f, 0.95f, 0.75f, 1f));
        foreach (var effect in instance.GetComponentsInChildren<ParticleSystem>(true)) {
            // Clearing first removes particles already alive in the old color; turning off
            // colorOverLifetime stops it from overriding the new start color.
            effect.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = effect.main; main.startColor = color;
            var fade = effect.colorOverLifetime; fade.enabled = false;
            effect.Play(false);
        }
        var block = new MaterialPropertyBlock();
        foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true)) {
            // One property block is reused: each renderer's existing overrides are read in before
            // the color keys are set, and emission gets double the color.
            renderer.GetPropertyBlock(block); block.SetColor("_Color", color); block.SetColor("_BaseColor", color); block.SetColor("_EmissionColor", color * 2f); renderer.SetPropertyBlock(block);
        }
        foreach (var light in instance.GetComponentsInChildren<Light>(true)) light.color = color;
    }
    private Player _player; private Vector3 _start, _end, _side; private float _started, _previousSpeed; private Animator _animator;
    public static void Begin(GameObject instance, Player player, Vector3 start, Vector3 end, bool animate) {
        var component = instance.AddComponent<PaladinRushPresentation>(); component._player = player; component._start = start; component._end = end; component._started = Time.time;
        // The side offset lies flat and perpendicular to the rush, 0.15 units long; zeroing y
        // keeps height differences from tilting it, and a purely vertical rush gives a zero
        // offset.
        var direction = end - start; direction.y = 0f; component._side = Vector3.Cross(Vector3.up, direction.normalized) * 0.15f;
        // Unparenting keeps the world pose, so the source object no longer drags the effect.
        instance.transform.SetParent(null, true); instance.transform.position = start;
        foreach (var effect in instance.GetComponentsInChildren<ParticleSystem>(true)) {
            effect.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation leaves emitted particles behind as a trail while the object moves.
            var main = effect.main; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = effect.emission; emission.enabled = true; emission.rateOverTime = 40f;
            effect.Play(false);
        }
        if (!animate) return;
        var animator = player.GetComponentInChildren<Animator>(); if (animator == null) return;
        // The animator is kept only if its controller has a float forward_speed; otherwise
        // _animator stays null and LateUpdate only moves the effect.
        foreach (var parameter in animator.parameters) if (parameter.name == "forward_speed" && parameter.type == AnimatorControllerParameterType.Float) {
            component._animator = animator; component._previousSpeed = animator.GetFloat("forward_speed"); return;
        }
    }
    private void LateUpdate() {
        // Destroys the whole effect object, not just this component, when the player is gone, dead
        // or teleporting.
        if (_player == null || _player.IsDead() || _player.IsTeleporting()) { Destroy(gameObject); return; }
        float progress = Mathf.Clamp01((Time.time - _started) / 0.35f);
        if (progress >= 1f) { Destroy(gameObject); return; }
        // Squaring progress eases in, and the side sign flips every eighth of progress; at
        // progress 0.3, floor(2.4) = 2 is even, so the offset is negative at 9% of the path.
        transform.position = Vector3.Lerp(_start, _end, progress * progress) + _side * (Mathf.FloorToInt(progress * 8f) % 2 == 0 ? -1f : 1f);
        if (_animator == null) return;
        // Speed ramps from 4 to 12; for the local player the same value is also written through
        // GetZAnim.
        float speed = 4f + 8f * progress; _animator.SetFloat("forward_speed", speed);
        if (_player == Player.m_localPlayer) _player.GetZAnim()?.SetFloat("forward_speed", speed);
    }
    /// <summary>
    /// Writes back the forward_speed captured in Begin, on both the animator and, for the local
    /// player, GetZAnim.
    /// </summary>
    private void OnDisable() {
        if (_animator == null) return;
        _animator.SetFloat("forward_speed", _previousSpeed);
        if (_player != null && _player == Player.m_localPlayer) _player.GetZAnim()?.SetFloat("forward_speed", _previousSpeed);
    }
}
/// <summary>
/// Public events that other code can subscribe to; only this assembly can raise them.
/// </summary>
public static class PassiveSkillEvents {
    public static event Action<Player, Character, HitData> RangedHit;
    public static event Action<Player, Character, float> DamageTaken;
    internal static void RaiseRanged(Player player, Character target, HitData hit) => RangedHit?.Invoke(player, target, hit);
    internal static void RaiseTaken(Player player, Character attacker, float damage) => DamageTaken?.Invoke(player, attacker, damage);
}
/// <summary>
/// Owns the Harmony patch on Character.Damage and the handlers that turn passive events into extra
/// damage.
/// </summary>
internal sealed class PassiveCombatHooks : IDisposable {
    private static PassiveCombatHooks _instance;
    /// <summary>
    /// Set while ApplyProc deals damage, so AfterDamage ignores proc hits and a proc cannot trigger
    /// another proc.
    /// </summary>
    [ThreadStatic] private static bool _isProcDamage;
    private readonly HarmonyLib.Harmony _harmony;
    private readonly AlreLioPlugin _host;
    private readonly IClassStateProvider _classes;
    private readonly SkillTreeService _tree;
    private readonly BepInEx.Logging.ManualLogSource _log;
    /// <summary>
    /// Each chance or fraction is bound through Chance, which limits it to the range 0 to 1.
    /// </summary>
    private readonly ConfigEntry<float> _rangedChance, _reflectChance, _reflectFraction;
    private readonly ConfigEntry<bool> _etherealVolley;
    public PassiveCombatHooks(ConfigFile config, AlreLioPlugin host, IClassStateProvider classes, SkillTreeService tree, BepInEx.Logging.ManualLogSource log) {
        _host = host; _classes = classes; _tree = tree; _log = log;
        _rangedChance = Chance(config, "HunterProcChance", 0.12f, "Chance for a Hunter ranged hit to trigger its passive follow-up.");
        _reflectChance = Chance(config, "TankReflectChance", 0.10f, "Chance for Warrior/Paladin damage taken to reflect damage.");
        _reflectFraction = Chance(config, "TankReflectFraction", 0.20f, "Fraction of incoming raw damage reflected to the attacker.");
        _etherealVolley = config.Bind("Passive Skills", "HunterEtherealVolley", true,
            "True: launch three 35% ethereal arrows. False: immediately repeat the original ranged hit once.");
        _harmony = new HarmonyLib.Harmony("com.obvinia.valheim.epicskillsystem.passives");
        // Assigned before patching so the static postfix can reach this object as soon as the
        // patch is live.
        _instance = this;
        try {
            var method = HarmonyLib.AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) })
                ?? throw new MissingMethodException("Character.Damage(HitData)");
            _harmony.Patch(method,
                prefix: new HarmonyLib.HarmonyMethod(typeof(PassiveCombatHooks), nameof(BeforeDamage)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(PassiveCombatHooks), nameof(AfterDamage)));
            PassiveSkillEvents.RangedHit += OnRangedHit;
            PassiveSkillEvents.DamageTaken += OnDamageTaken;
        } catch { Dispose(); throw; }
    }
    private static ConfigEntry<float> Chance(ConfigFile config, string key, float value, string description) =>
        config.Bind("Passive Skills", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(0f, 1f)));
    /// <summary>
    /// The attacker, a clone of the hit and its total damage are captured before the original
    /// method runs, so the postfix sees the values as passed in.
    /// </summary>
    private static void BeforeDamage(HitData hit, out DamageContext __state) => __state = new DamageContext(hit.GetAttacker(), hit);
    private static void AfterDamage(Character __instance, DamageContext __state) {
        var self = _instance;
        // Ignores calls with no live hooks, proc damage, non-positive amounts, and targets that
        // died from the hit.
        if (self == null || _isProcDamage || __state.Amount <= 0f || __instance.IsDead()) return;
        try {
            // A ranged event needs the local, owning player as attacker and a hostile target.
            if (__state.Attacker is Player player && player == Player.m_localPlayer && player.IsOwner()
                && __state.Ranged && BaseSkillCombat.Hostile(player, __instance)) PassiveSkillEvents.RaiseRanged(player, __instance, __state.Hit);
            // A taken event needs the local, owning player as victim of some other attacker;
            // self-damage is excluded.
            if (__instance is Player target && target == Player.m_localPlayer && target.IsOwner()
                && __state.Attacker != null && __state.Attacker != target) PassiveSkillEvents.RaiseTaken(target, __state.Attacker, __state.Amount);
        } catch (Exception ex) { self._log.LogError("Passive damage event failed: " + ex); }
    }
    private void OnRangedHit(Player player, Character target, HitData original) {
        // Hunters only; with chance 0.12 the proc fires when Random.value is 0.12 or below.
        if (!_classes.TryRead(player, out var state) || state.Family != "Hunter" || UnityEngine.Random.value > _rangedChance.Value) return;
        _tree.NoteCombat();
        // The volley runs as a coroutine on the plugin host; otherwise the original hit is
        // repeated once at full scale.
        if (_etherealVolley.Value) _host.StartCoroutine(EtherealVolley(player, target, original));
        else ApplyProc(target, original, 1f);
    }
    private void OnDamageTaken(Player player, Character attacker, float incoming) {
        // Tree thorns are separate from the class reflect below; both can fire on the same hit.
        if (_tree.Ready && _tree.Matches(player) && _tree.Bonuses.Thorns > 0f && BaseSkillCombat.Hostile(player, attacker)) {
            var thorns = new HitData { m_blockable = false, m_dodgeable = false };
            // The thorns fraction is capped at 25%: 40 incoming with Thorns 0.5 returns 10.
            thorns.m_damage.m_damage = incoming * Mathf.Clamp(_tree.Bonuses.Thorns, 0f, 0.25f);
            thorns.SetAttacker(player); thorns.m_point = attacker.GetCenterPoint(); ApplyProc(attacker, thorns, 1f);
        }
        if (!_classes.TryRead(player, out var state) || (state.Family != "Warrior" && state.Family != "Paladin")
            || !BaseSkillCombat.Hostile(player, attacker) || UnityEngine.Random.value > _reflectChance.Value) return;
        _tree.NoteCombat();
        var hit = new HitData { m_blockable = false, m_dodgeable = false };
        // Total incoming damage is returned as generic damage; 50 incoming at fraction 0.2 deals
        // 10.
        hit.m_damage.m_damage = incoming * _reflectFraction.Value;
        hit.m_point = attacker.GetCenterPoint();
        hit.m_dir = (attacker.transform.position - player.transform.position).normalized;
        hit.SetAttacker(player);
        ApplyProc(attacker, hit, 1f);
    }
    private System.Collections.IEnumerator EtherealVolley(Player player, Character target, HitData original) {
        // Three arrows, each rechecking player, target and hostility before it spawns.
        for (int arrow = 0; arrow < 3; arrow++) {
            if (player == null || target == null || target.IsDead() || !BaseSkillCombat.Hostile(player, target)) yield break;
            // Arrows start 3.2, 3.55 and 3.9 units above the target, offset -0.55, 0 and +0.55
            // along the player's right.
            var start = target.GetCenterPoint() + Vector3.up * (3.2f + arrow * 0.35f) + player.transform.right * (arrow - 1) * 0.55f;
            var visual = GameObject.CreatePrimitive(PrimitiveType.Sphere); visual.name = "HESS_EtherealArrow";
            visual.transform.position = start; visual.transform.localScale = new Vector3(.08f, .08f, .55f);
            // Removing the primitive's collider keeps the visual from colliding with anything.
            var collider = visual.GetComponent<Collider>(); if (collider != null) UnityEngine.Object.Destroy(collider);
            // Reading renderer.material creates a per-object material copy, which is destroyed
            // separately after the flight.
            var renderer = visual.GetComponent<Renderer>(); var material = renderer.material; material.color = new Color(.45f,.85f,1f,.85f);
            float elapsed = 0f;
            // Flies for 0.22 seconds, retargeting the target's current center every frame.
            while (visual != null && target != null && !target.IsDead() && elapsed < 0.22f) {
                elapsed += Time.deltaTime; var destination = target.GetCenterPoint();
                visual.transform.position = Vector3.Lerp(start, destination, Mathf.Clamp01(elapsed / 0.22f));
                visual.transform.forward = (destination - visual.transform.position).normalized;
                yield return null;
            }
            if (visual != null) UnityEngine.Object.Destroy(visual);
            UnityEngine.Object.Destroy(material);
            // Each arrow that lands deals 35% of the original hit.
            if (target != null && !target.IsDead()) ApplyProc(target, original, 0.35f);
            yield return new WaitForSeconds(0.06f);
        }
    }
    /// <summary>
    /// Clones the template so the same hit can be reused by all three arrows; Modify scales every
    /// damage type by scale.
    /// </summary>
    private static void ApplyProc(Character target, HitData template, float scale) {
        if (target == null || target.IsDead()) return;
        var hit = template.Clone(); hit.m_damage.Modify(scale); hit.m_point = target.GetCenterPoint();
        // The finally clears the flag even if Damage throws, so later real hits are not ignored.
        try { _isProcDamage = true; target.Damage(hit); } finally { _isProcDamage = false; }
    }
    public void Dispose() {
        // Removing a handler that is not subscribed has no effect, so this also runs cleanly after
        // a failed constructor.
        PassiveSkillEvents.RangedHit -= OnRangedHit; PassiveSkillEvents.DamageTaken -= OnDamageTaken;
        // Unpatches and clears the static instance only if it still points here (or is empty), so
        // disposing an older instance cannot detach a newer one.
        if (_instance == this || _instance == null) _harmony?.UnpatchSelf(); if (_instance == this) _instance = null;
    }
    /// <summary>
    /// Captured by the prefix; Amount is the hit's total damage before Character.Damage runs.
    /// </summary>
    private readonly struct DamageContext { public readonly Character Attacker; public readonly float Amount; public readonly bool Ranged; public readonly HitData Hit; public DamageContext(Character attacker, HitData hit) { Attacker = attacker; Hit = hit.Clone(); Amount = hit.GetTotalDamage(); Ranged = hit.m_ranged; } }
}
/// <summary>
/// Returns shared blueprints for the protector's first two skills; the same instances are handed
/// out on every call.
/// </summary>
internal static class ProtectorSkillVisuals {
    public static bool TryGet(string id, out BaseVisualBlueprint blueprint) {
        if (id == "warrior_protector.1") { blueprint = IronGrip; return true; }
        if (id == "warrior_protector.2") { blueprint = Bastion; return true; }
        blueprint = null; return false;
    }
    private static readonly BaseVisualBlueprint IronGrip = new("shield_fortify", "ShieldCast", 0f, false,
        new BaseVisualLayer("protector_barrier", BaseVisualAnchor.Impact, 2f));
    /// <summary>
    /// Bastion places six stone layers on the Fortification anchor for 3 seconds each.
    /// </summary>
    private static readonly BaseVisualBlueprint Bastion = new("attack_mace_secondary", "MaceSmash", 0f, false,
        new BaseVisualLayer("protector_stones", BaseVisualAnchor.Fortification, 3f), new BaseVisualLayer("protector_stones", BaseVisualAnchor.Fortification, 3f),
        new BaseVisualLayer("protector_stones", BaseVisualAnchor.Fortification, 3f), new BaseVisualLayer("protector_stones", BaseVisualAnchor.Fortification, 3f),
        new BaseVisualLayer("protector_stones", BaseVisualAnchor.Fortification, 3f), new BaseVisualLayer("protector_stones", BaseVisualAnchor.Fortification, 3f));
}
}
