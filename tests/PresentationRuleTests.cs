/*
 * Unit-tests two loaders inside the Unity world shared by the test collection. VanillaAssetCache
 * picks game prefabs out of ZNetScene for named effects. CustomVfxRegistry reads the optional
 * bundle file and registers its prefabs with Jotunn's PrefabManager. The first test builds fake
 * prefabs, installs a ZNetScene that holds them, asks the cache for effects by key, and collects
 * the Error-level log lines. The second writes a text bundle into a temporary folder and compares
 * the log lines at Info level or more severe. Each test puts back or deletes what it made in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlreLio.Runtime;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlreLio.Tests
{
    /// <summary>Which of the game's prefabs the effect cache takes for each of its effects.</summary>
    [Collection("Stand-in world")]
    public sealed class PresentationRuleTests
    {
        /// <summary>
        /// Every fake prefab carries a ParticleSystem, so only the extra components decide whether
        /// the cache accepts it.
        /// </summary>
        private static GameObject Prefab(Transform root, string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<ParticleSystem>();
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        [Fact]
        public void TheCacheRejectsCreaturesItemsAndUnwantedProjectilesAndFallsBackByName()
        {
            // The prefabs hang under an inactive root, and the ZNetScene is added to an inactive
            // object that is only activated once its prefab list is filled.
            var root = new GameObject("_TestPrefabs");
            root.SetActive(false);
            var scene = new GameObject("_TestScene");
            scene.SetActive(false);
            // Kept so the finally block can restore the ZNetScene singleton that this test
            // replaces.
            var previous = ZNetScene.instance;
            var log = new ManualLogSource("test");
            var errors = new List<string>();
            // Only Error-level lines are collected, and the not-found and missing-prefab reports
            // are checked among them.
            log.LogEvent += (level, data) => { if (level == LogLevel.Error) errors.Add(data.ToString()); };
            var cache = new VanillaAssetCache(log);
            try
            {
                var zns = scene.AddComponent<ZNetScene>();
                zns.m_prefabs.AddRange(new[]
                {
                    Prefab(root.transform, "vfx_golem_hit_stone", typeof(Humanoid)),
                    Prefab(root.transform, "vfx_sledge_hit", typeof(ItemDrop)),
                    Prefab(root.transform, "vfx_bloody_slash", typeof(MonsterAI)),
                    Prefab(root.transform, "vfx_swords_trail"),
                    Prefab(root.transform, "vfx_HitSparks", typeof(Rigidbody), typeof(Projectile)),
                    Prefab(root.transform, "vfx_my_fire_trail"),
                    Prefab(root.transform, "staff_fireball_projectile", typeof(ZNetView), typeof(Rigidbody), typeof(Projectile)),
                });
                scene.SetActive(true);
                cache.Initialize();

                // Returns the spawned instance's name, or an empty string when no effect was made,
                // and destroys any instance so that no effects pile up between calls.
                bool Spawns(string key, out string made)
                {
                    made = cache.TryCreateEffect(key, Vector3.zero, Quaternion.identity, null, false, true, "", out var effect) ? effect.Instance.name : "";
                    if (made.Length > 0) Object.Destroy(effect.Instance);
                    return made.Length > 0;
                }
                // A creature or an item is never an effect, even under the only name asked for.
                Assert.False(Spawns("vfx_golem_hit_stone", out _));
                Assert.False(Spawns("vfx_sledge_hit", out _));
                // The rejected creature counts as not found, and the error says that layer is
                // skipped.
                Assert.Contains("Post-init vanilla VFX 'vfx_golem_hit_stone' was not found; that layer will be skipped.", errors);
                // The first acceptable name wins: the monster's slash is passed over for the sword trail.
                Assert.True(Spawns("berserker_slash", out string slash));
                Assert.Equal("vfx_swords_trail(Clone)", slash);
                // A projectile is taken only where one is wanted; otherwise the name tokens find a plain effect.
                Assert.True(Spawns("fire_trail", out string trail));
                Assert.Equal("vfx_my_fire_trail(Clone)", trail);
                Assert.True(Spawns("staff_fireball_projectile", out string fireball));
                // The cache's instance carries a second (Clone) suffix here, unlike the sword
                // trail.
                Assert.Equal("staff_fireball_projectile(Clone)(Clone)", fireball);
                // A missing name is reported for the request that listed it.
                Assert.Contains(errors, e => e.StartsWith("ZNetScene missing VFX prefab 'vfx_sword_hit' for 'berserker_slash'"));
            }
            finally
            {
                cache.Dispose();
                // Restored after the cache is disposed, so later tests in the collection see the
                // previous scene.
                ZNetScene.instance = previous;
                Object.Destroy(scene);
                Object.Destroy(root);
                Frames.EndFrame();
            }
        }

        [Fact]
        public void TheBundleRegistryTakesOnlyPrefixedCosmeticsWithoutNetworkOrPhysicsAndOnlyOnce()
        {
            // A fresh folder for each run, so no earlier bundle file is picked up.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alrelio-bundle-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            // A text bundle with one entry per line, each a name followed by its components: one
            // prefixed and plain, one unprefixed, one with ZNetView and one with Rigidbody.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, CustomVfxRegistry.BundleFileName),
                "UnityFS\nHESS_VFX_rule_test1 ParticleSystem\nrule_test_trail ParticleSystem\nHESS_VFX_rule_net ParticleSystem ZNetView\nHESS_VFX_rule_body ParticleSystem Rigidbody\n");
            var log = new ManualLogSource("test");
            var lines = new List<string>();
            // BepInEx orders severity downward, so this keeps Info and every more severe level.
            log.LogEvent += (level, data) => { if (level <= LogLevel.Info) lines.Add(data.ToString()); };
            try
            {
                // Loading happens in the constructor; disposing straight away still leaves the
                // prefab registered with Jotunn.
                new CustomVfxRegistry(dir, log).Dispose();
                // The exact sequence of lines: the unprefixed entry is dropped without any line at
                // Info level or above, and the two rejected entries each give their own reason.
                Assert.Equal(new[]
                {
                    "Rejected custom cosmetic 'HESS_VFX_rule_net': RPC-spawned VFX must not contain ZNetView.",
                    "Rejected custom cosmetic 'HESS_VFX_rule_body': VFX prefabs must not contain physics components.",
                    "Registered 1 custom visual-only VFX prefabs.",
                }, lines);
                // PrefabManager is a singleton that outlives the registry, so the second load
                // below meets the same name.
                Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("HESS_VFX_rule_test1"));
                Assert.Null(Jotunn.Managers.PrefabManager.Instance.GetPrefab("rule_test_trail"));

                // Loaded again, the name Jotunn already knows is skipped, not overwritten.
                lines.Clear();
                new CustomVfxRegistry(dir, log).Dispose();
                Assert.Contains("Skipped duplicate custom VFX prefab 'HESS_VFX_rule_test1'.", lines);
                Assert.Contains("Registered 0 custom visual-only VFX prefabs.", lines);
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }
    }
}
