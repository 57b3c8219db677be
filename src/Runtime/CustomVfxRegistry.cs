/*
 * Loads an optional AssetBundle of cosmetic effect prefabs, registers the qualifying ones with
 * Jotunn's PrefabManager, and spawns them for skills at points on the caster's body. Only prefabs
 * named with the HESS_VFX_ prefix that have no ZNetView, collider or rigidbody are kept, in a
 * case-insensitive map from name to prefab. SpawnForSkill builds a name from a skill id, resolves
 * an anchor through a per-player cache of root and hand transforms, instantiates the prefab and
 * attaches a timer that destroys it. A separate component briefly speeds up a player's animator
 * and then restores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AlreLio.Runtime
{
    internal sealed class CustomVfxRegistry : IDisposable
    {
        public const string BundleFileName = "alrelio_assets";
        private readonly ManualLogSource _log;
        /// <summary>
        /// Case-insensitive, so a skill id's casing need not match the prefab name.
        /// </summary>
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt for a player whose root is destroyed, and pruned once it exceeds 32 entries.
        /// </summary>
        private readonly Dictionary<Player, AnchorCache> _anchors = new Dictionary<Player, AnchorCache>();

        public CustomVfxRegistry(string pluginDirectory, ManualLogSource log)
        {
            _log = log;
            string path = Path.Combine(pluginDirectory, BundleFileName);
            // Without the bundle the map stays empty, and SpawnForSkill returns false for every
            // skill.
            if (!File.Exists(path))
            {
                _log.LogInfo("Optional custom VFX bundle not installed: " + path + ". Native cached effects remain active.");
                return;
            }
            AssetBundle bundle;
            try { bundle = AssetBundle.LoadFromFile(path); }
            catch (Exception exception) { _log.LogError("Could not read custom VFX AssetBundle '" + path + "': " + exception.Message); return; }
            if (bundle == null) { _log.LogError("Could not load custom VFX AssetBundle: " + path); return; }
            // Unload(false) in the finally releases the bundle even after a failure, while keeping
            // the assets already loaded.
            try
            {
                foreach (string name in bundle.GetAllAssetNames())
                {
                    // Each asset is tried on its own, so one bad asset is logged and skipped
                    // without stopping the rest.
                    try
                    {
                        GameObject prefab = bundle.LoadAsset<GameObject>(name);
                        if (prefab == null || !prefab.name.StartsWith("HESS_VFX_", StringComparison.OrdinalIgnoreCase)) continue;
                        // A ZNetView, or a collider or rigidbody anywhere below the prefab
                        // (inactive children included), gets the prefab refused.
                        if (prefab.GetComponent<ZNetView>() != null) { _log.LogWarning("Rejected custom cosmetic '" + prefab.name + "': RPC-spawned VFX must not contain ZNetView."); continue; }
                        if (prefab.GetComponentInChildren<Collider>(true) != null || prefab.GetComponentInChildren<Rigidbody>(true) != null) { _log.LogWarning("Rejected custom cosmetic '" + prefab.name + "': VFX prefabs must not contain physics components."); continue; }
                        // A name already known to PrefabManager, from any source, is not
                        // registered again.
                        if (PrefabManager.Instance.GetPrefab(prefab.name) != null) { _log.LogWarning("Skipped duplicate custom VFX prefab '" + prefab.name + "'."); continue; }
                        CustomPrefab customPrefab = new CustomPrefab(prefab, true);
                        PrefabManager.Instance.AddPrefab(customPrefab);
                        _prefabs[prefab.name] = customPrefab.Prefab;
                        _log.LogDebug("Registered AssetBundle VFX '" + prefab.name + "' from '" + name + "'.");
                    }
                    catch (Exception exception) { _log.LogWarning("Skipped custom VFX asset '" + name + "': " + exception.Message); }
                }
            }
            catch (Exception exception) { _log.LogError("Could not enumerate custom VFX AssetBundle: " + exception.Message); }
            finally { bundle.Unload(false); }
            _log.LogInfo("Registered " + _prefabs.Count + " custom visual-only VFX prefabs.");
        }

        /// <summary>
        /// Returns false without spawning when the player is null or no prefab matches. Only
        /// letters, digits and underscores are kept from the id, so "Blade Storm-2" looks up
        /// "HESS_VFX_BladeStorm2".
        /// </summary>
        public bool SpawnForSkill(string skillId, Player player, SkillVfxAnchor anchor, Vector3 networkPosition, Quaternion networkRotation, float lifetime, float projectileSpeed = 30f, string family = "")
        {
            string name = "HESS_VFX_" + Normalize(skillId);
            GameObject prefab;
            if (!_prefabs.TryGetValue(name, out prefab) || prefab == null || player == null) return false;
            Vector3 position;
            Quaternion rotation;
            Transform parent;
            ResolveAnchor(player, anchor, networkPosition, networkRotation, out position, out rotation, out parent);
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
            SkillVfxFamilyTint.Apply(instance, family);
            if (anchor == SkillVfxAnchor.WeaponTip) SkillVfxAttachment.Attach(instance, player.transform);
            // Only EyeLaunch sends the instance flying, along the forward axis of the network
            // rotation at projectileSpeed, which defaults to 30.
            if (anchor == SkillVfxAnchor.EyeLaunch) SkillVisualFlight.Launch(instance, networkRotation * Vector3.forward, projectileSpeed);
            instance.name = name + "(Runtime)";
            SkillVfxAutoDestroy cleanup = instance.GetComponent<SkillVfxAutoDestroy>() ?? instance.AddComponent<SkillVfxAutoDestroy>();
            // The lifetime is clamped to between 0.1 and 30 seconds, so 0 becomes 0.1 and 120
            // becomes 30; a timer already on the prefab is reused.
            cleanup.Initialize(Mathf.Clamp(lifetime, .1f, 30f));
            return true;
        }

        /// <summary>
        /// Falls back to the player's root when no right-hand bone was found; LeftWeaponAnchor does
        /// the same for the left hand.
        /// </summary>
        public Transform WeaponAnchor(Player player)
        {
            Transform parent;
            Vector3 unused;
            Quaternion unusedRotation;
            ResolveAnchor(player, SkillVfxAnchor.RightHand, player.transform.position, player.transform.rotation, out unused, out unusedRotation, out parent);
            return parent ?? player.transform;
        }

        public Transform LeftWeaponAnchor(Player player)
        {
            Transform parent;
            Vector3 unused;
            Quaternion unusedRotation;
            ResolveAnchor(player, SkillVfxAnchor.LeftHand, player.transform.position, player.transform.rotation, out unused, out unusedRotation, out parent);
            return parent ?? player.transform;
        }

        /// <summary>
        /// Hand, weapon-tip and root anchors take their pose from the cached transform, with
        /// WeaponTip moved 0.6 units along the hand's forward axis. Other anchors, or a hand that
        /// wasn't found, use the passed rotation and position, except ForwardGround, which uses the
        /// player's position.
        /// </summary>
        private void ResolveAnchor(Player player, SkillVfxAnchor anchor, Vector3 position, Quaternion rotation, out Vector3 resolvedPosition, out Quaternion resolvedRotation, out Transform parent)
        {
            // Entries whose player or root now compares equal to null are dropped.
            if (_anchors.Count > 32)
            {
                List<Player> stale = new List<Player>();
                foreach (KeyValuePair<Player, AnchorCache> item in _anchors) if (item.Key == null || item.Value.Root == null) stale.Add(item.Key);
                foreach (Player item in stale) _anchors.Remove(item);
            }
            AnchorCache cache;
            if (!_anchors.TryGetValue(player, out cache) || cache.Root == null) _anchors[player] = cache = new AnchorCache(player);
            switch (anchor)
            {
                case SkillVfxAnchor.RightHand: case SkillVfxAnchor.WeaponTip: parent = cache.RightHand; break;
                case SkillVfxAnchor.LeftHand: parent = cache.LeftHand; break;
                case SkillVfxAnchor.PlayerRoot: parent = cache.Root; break;
                default: parent = null; break;
            }
            if (parent != null)
            {
                resolvedPosition = parent.position;
                if (anchor == SkillVfxAnchor.WeaponTip) resolvedPosition += parent.forward * 0.6f;
                resolvedRotation = parent.rotation;
                return;
            }
            resolvedRotation = rotation;
            resolvedPosition = anchor == SkillVfxAnchor.ForwardGround ? player.transform.position : position;
        }

        /// <summary>
        /// Depth-first search using a stack: the root is tested first, and the first transform
        /// whose name contains any candidate (ignoring case) is returned, or null if none does.
        /// Later siblings are visited before earlier ones.
        /// </summary>
        private static Transform FindDeep(Transform root, params string[] candidates)
        {
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                Transform candidate = stack.Pop();
                foreach (string key in candidates) if (candidate.name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) return candidate;
                for (int i = 0; i < candidate.childCount; i++) stack.Push(candidate.GetChild(i));
            }
            return null;
        }

        private static string Normalize(string value)
        {
            char[] chars = new char[value.Length];
            int count = 0;
            foreach (char c in value) if (char.IsLetterOrDigit(c) || c == '_') chars[count++] = c;
            return new string(chars, 0, count);
        }

        /// <summary>
        /// Clears only the anchor cache; prefabs stay registered with PrefabManager.
        /// </summary>
        public void Dispose() { _anchors.Clear(); }

        private sealed class AnchorCache
        {
            public readonly Transform Root, RightHand, LeftHand;
            /// <summary>
            /// Searches under the visual object if present, otherwise under the player; either hand
            /// may be null.
            /// </summary>
            public AnchorCache(Player player)
            {
                Root = player.transform;
                Transform visual = player.GetVisual()?.transform ?? player.transform;
                RightHand = FindDeep(visual, "righthand", "right_hand", "hand_r");
                LeftHand = FindDeep(visual, "lefthand", "left_hand", "hand_l");
            }
        }
    }

    /// <summary>
    /// Uses scaled game time; if Initialize is never called, the deadline stays 0 and the object is
    /// destroyed on its first Update.
    /// </summary>
    internal sealed class SkillVfxAutoDestroy : MonoBehaviour
    {
        private float _destroyAt;
        public void Initialize(float lifetime) { _destroyAt = Time.time + lifetime; }
        private void Update() { if (Time.time >= _destroyAt) Destroy(gameObject); }
    }
    /// <summary>
    /// Begin does nothing if the component is already present or no animator exists below the
    /// player. Otherwise it saves the animator speed and multiplies it by 1.5 for 1.2 seconds, so
    /// 1.0 becomes 1.5. The component removes itself on timeout or a lost animator, and OnDisable
    /// restores the saved speed.
    /// </summary>
    internal sealed class DuelistFlurryPresentation:MonoBehaviour{private Animator _animator;private float _speed,_until;public static void Begin(Player player){if(player.GetComponent<DuelistFlurryPresentation>()!=null)return;Animator animator=player.GetComponentInChildren<Animator>();if(animator==null)return;DuelistFlurryPresentation p=player.gameObject.AddComponent<DuelistFlurryPresentation>();p._animator=animator;p._speed=animator.speed;p._until=Time.time+1.2f;animator.speed*=1.5f;}private void Update(){if(_animator==null||Time.time>=_until)Destroy(this);}private void OnDisable(){if(_animator!=null)_animator.speed=_speed;}}
}
