/*
 * Checks the casting rules in-process, with no game run: slot choice from four modifier flags,
 * awakening tier from class rank and level, cost scaling and per-player cooldowns in
 * BaseClassSkill.TryCast, how protection effects stack, and which hostiles a melee swing picks.
 * Each test builds its GameObjects through Make, and Dispose destroys them, clears the local
 * player and ends the frame so the next test in the collection starts empty. Frames.Step advances
 * time, which fills a new player's stats and ages effect timers. TryCast reads its class from the
 * Classes provider, and a test swaps that provider's State to change class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlreLio.Combat;
using AlreLio.Compatibility;
using AlreLio.Runtime;
using AlreLio.Skills;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlreLio.Tests
{
    /// <summary>In-process tests share the stand-ins' static world (objects, time, the local player), so they never run side by side.</summary>
    [CollectionDefinition("Stand-in world", DisableParallelization = true)]
    public sealed class StandInWorld { }

    /// <summary>The rules casting rests on: slots, tiers, costs, cooldowns per player, protection effects and melee targeting.</summary>
    [Collection("Stand-in world")]
    public sealed class CastingRuleTests : IDisposable
    {
        /// <summary>
        /// Always reports the current State and never a class menu as open, so TryCast sees exactly
        /// the class a test sets.
        /// </summary>
        private sealed class Classes : IClassStateProvider
        {
            public ClassState State = new ClassState("Warrior", "", 0, "Warrior");
            public bool TryRead(Player player, out ClassState state) { state = State; return true; }
            public bool IsClassMenuOpen => false;
        }

        /// <summary>
        /// Every object a test creates is listed here so Dispose can destroy it.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly Classes _classes = new Classes();
        /// <summary>
        /// A uniquely named temp config so tests never share bound values, with saving on each set
        /// turned off.
        /// </summary>
        private readonly ConfigFile _config = new ConfigFile(Path.Combine(Path.GetTempPath(), "alrelio-" + Guid.NewGuid().ToString("N") + ".cfg"), false) { SaveOnConfigSet = false };

        /// <summary>
        /// Assigns a log source only when none is set yet, so one left by an earlier test is kept.
        /// </summary>
        public CastingRuleTests() { SkillCastEvents.Log ??= new BepInEx.Logging.ManualLogSource("test"); }

        public void Dispose()
        {
            foreach (var go in _made) Object.Destroy(go);
            // Cleared because TryCast compares the caster with the local player, and a stale one
            // would leak into the next test.
            global::Player.m_localPlayer = null;
            Frames.EndFrame();
        }

        /// <summary>
        /// Places the object on the named layer, gives it a ZNetView and a capsule 1.8 high centred
        /// at 0.9 so its bottom sits on the given position, records it and returns the added
        /// component.
        /// </summary>
        private T Make<T>(string name, Vector3 at, string layer = "character") where T : Component
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.4f;
            _made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>A local player with its stats filled by one frame.</summary>
        private Player NewPlayer(long id)
        {
            var player = Make<Player>("Player" + id, Vector3.zero);
            player.SetPlayerID(id, "P" + id);
            // One food of 50 health, 50 stamina and 60 eitr; after the frame the tests expect 100
            // stamina and 60 eitr.
            player.m_foods.Add(new global::Player.Food { m_health = 50f, m_stamina = 50f, m_eitr = 60f });
            // One short frame so the player's stats are computed from the food before any cast.
            Frames.Step(0.02f);
            return player;
        }

        /// <summary>
        /// The final 3f matches the 3 seconds a fresh Brace effect is expected to have left.
        /// </summary>
        private BaseClassSkill Skill(string id, string family, int slot, BaseSkillKind kind, float cooldown, float stamina, float eitr, float power) =>
            new BaseClassSkill(_config, null, id, family, slot, kind, "test", cooldown, stamina, eitr, power, 2.5f, 3f);

        [Fact]
        public void KeysResolveToSlotsAndRankAndLevelToTiers()
        {
            // No flag gives slot 0, the first alone 1, the second alone 2, first plus third 3,
            // second plus third 4; with both first and second the first wins, the third alone
            // changes nothing, and all four give 5.
            Assert.Equal(0, SkillRules.ResolveSlot(false, false, false, false));
            Assert.Equal(1, SkillRules.ResolveSlot(true, false, false, false));
            Assert.Equal(2, SkillRules.ResolveSlot(false, true, false, false));
            Assert.Equal(3, SkillRules.ResolveSlot(true, false, true, false));
            Assert.Equal(4, SkillRules.ResolveSlot(false, true, true, false));
            Assert.Equal(1, SkillRules.ResolveSlot(true, true, false, false));
            Assert.Equal(3, SkillRules.ResolveSlot(true, true, true, false));
            Assert.Equal(5, SkillRules.ResolveSlot(true, true, true, true));
            Assert.Equal(0, SkillRules.ResolveSlot(false, false, true, false));

            ClassState State(string @class, int rank) => new ClassState(@class, "", rank, "Warrior");
            // Each awakened rank reaches its tier at its level (rank 1 at 20, rank 2 at 60, rank 3
            // at 90) and drops one tier just below it; rank 0 stays Base at any level.
            Assert.Equal(AwakeningTier.Base, AwakeningRules.AvailableTier(State("Berserker", 1), 19));
            Assert.Equal(AwakeningTier.FirstAwake, AwakeningRules.AvailableTier(State("Berserker", 1), 20));
            Assert.Equal(AwakeningTier.FirstAwake, AwakeningRules.AvailableTier(State("Warlord", 2), 59));
            Assert.Equal(AwakeningTier.SecondAwake, AwakeningRules.AvailableTier(State("Warlord", 2), 60));
            Assert.Equal(AwakeningTier.SecondAwake, AwakeningRules.AvailableTier(State("Immortal", 3), 89));
            Assert.Equal(AwakeningTier.MythicAwake, AwakeningRules.AvailableTier(State("Immortal", 3), 90));
            Assert.Equal(AwakeningTier.Base, AwakeningRules.AvailableTier(State("Warrior", 0), 999));
            // The mythic hunters reach their tier at 60.
            Assert.Equal(AwakeningTier.MythicAwake, AwakeningRules.AvailableTier(State("Windrunner", 3), 60));
            // One level below 60 this class falls back two tiers, to FirstAwake.
            Assert.Equal(AwakeningTier.FirstAwake, AwakeningRules.AvailableTier(State("Windrunner", 3), 59));
        }

        [Fact]
        public void CostsScaleAnInvalidScaleIsRefusedAndCooldownsArePerPlayer()
        {
            var first = NewPlayer(11);
            global::Player.m_localPlayer = first;
            var skill = Skill("Test Cleave", "Warrior", 1, BaseSkillKind.Cleave, 8f, 20f, 10f, 1f);
            // A one-handed sword is equipped so the Warrior cast passes its weapon requirement.
            first.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "Sword", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = global::Skills.SkillType.Swords } });
            first.EquipItem(first.GetInventory().GetItem("Sword"));

            // A stamina reduction above 1 would make the scale negative: refused, nothing spent.
            skill.StaminaCostScale = () => -0.2f;
            // The refused cast leaves stamina at its full 100.
            Assert.False(skill.TryCast(first, _classes, out string reason));
            Assert.Equal("Invalid skill configuration.", reason);
            Assert.Equal(100f, first.GetStamina());

            skill.StaminaCostScale = () => 0.5f;
            skill.EitrCostScale = () => 0.5f;
            Assert.True(skill.TryCast(first, _classes, out reason));
            // Half of 20 stamina is 10, so 100 drops to 90; half of 10 eitr is 5, so 60 drops to
            // 55.
            Assert.Equal(90f, first.GetStamina());
            Assert.Equal(55f, first.GetEitr());
            // An immediate recast is refused with the 8-second cooldown shown to one decimal.
            Assert.False(skill.TryCast(first, _classes, out reason));
            Assert.Equal("Test Cleave: 8.0s cooldown.", reason);

            // The second player's cooldown is its own.
            var second = NewPlayer(12);
            // A clone so the second player equips its own item rather than the first player's.
            second.GetInventory().AddItem(first.GetInventory().GetItem("Sword").Clone());
            second.EquipItem(second.GetInventory().GetItem("Sword"));
            // Cooldowns are keyed by player id: 12 has none while 11 still has almost all of its 8
            // seconds.
            Assert.Equal(0d, skill.RemainingCooldown(12));
            Assert.True(skill.RemainingCooldown(11) > 7.9d);
            // The second player is refused only because it is not the local player; once it is, it
            // casts despite the first player's cooldown.
            Assert.False(skill.TryCast(second, _classes, out reason));
            Assert.Equal("Cannot cast in the current state.", reason);
            global::Player.m_localPlayer = second;
            Assert.True(skill.TryCast(second, _classes, out reason));
        }

        [Fact]
        public void ARecastKeepsTheStrongerProtectionAndWardsStaySeparate()
        {
            var player = NewPlayer(21);
            global::Player.m_localPlayer = player;
            var brace = Skill("Test Brace", "Warrior", 3, BaseSkillKind.Brace, 0f, 0f, 0f, 0.3f);
            Assert.True(brace.TryCast(player, _classes, out _));
            // Lowers the bound Power entry to 0.15 before the recast.
            _config.Bind("Skill Test Brace", "Power", 0f).Value = 0.15f;
            // A second passes, so without a refresh the first effect would have 2 seconds left.
            Frames.Step(1f);
            Assert.True(brace.TryCast(player, _classes, out _));
            // The weaker recast adds no second effect: the existing one keeps 0.3 and its timer is
            // reset to 3 seconds.
            var effect = Assert.Single(player.GetSEMan().GetStatusEffects().OfType<BaseSkillEffect>());
            Assert.Equal(0.3f, effect.Reduction);
            Assert.Equal(3f, effect.GetRemaningTime(), 3);

            // The Ward belongs to the Mage family, so the class changes first.
            _classes.State = new ClassState("Mage", "", 0, "Mage");
            var ward = Skill("Test Ward", "Mage", 3, BaseSkillKind.Ward, 0f, 0f, 0f, 25f);
            Assert.True(ward.TryCast(player, _classes, out _));
            var wardEffect = Assert.Single(player.GetSEMan().GetStatusEffects().OfType<BaseSkillEffect>(), e => e.WardCapacity > 0f);
            // Brace and ward are two separate effects on the player.
            Assert.Equal(2, player.GetSEMan().GetStatusEffects().OfType<BaseSkillEffect>().Count());

            // 100 damage: 30% off under the brace, then the ward soaks 25 of the 70 left and is spent.
            var hit = new HitData(100f);
            // The effects are called in the order they were added, so the brace's reduction
            // applies before the ward soaks.
            foreach (var e in player.GetSEMan().GetStatusEffects().OfType<BaseSkillEffect>()) e.OnDamaged(hit, null);
            Assert.Equal(45f, hit.GetTotalDamage(), 3);
            Assert.Equal(0f, wardEffect.WardCapacity);
            // A 0.9 reduction still lets a quarter of the damage through, not a tenth.
            Assert.Equal(0.25f, SkillRules.ProtectionScale(0.9f));
        }

        [Fact]
        public void MeleeTargetsAreHostileInTheArcInReachInSightAndNearestFirst()
        {
            var player = NewPlayer(31);
            Humanoid Monster(string name, float x, float z)
            {
                var monster = Make<Humanoid>(name, new Vector3(x, 0f, z));
                monster.gameObject.AddComponent<MonsterAI>();
                return monster;
            }
            // The player stands at the origin facing +z: near is straight ahead at 1.5, far at
            // 2.3, and aside is 45 degrees off at about 2.12.
            var near = Monster("near", 0f, 1.5f);
            var far = Monster("far", 0f, 2.3f);
            var aside = Monster("aside", 1.5f, 1.5f);
            Monster("behind", 0f, -1.5f);
            Monster("beyond", 0f, 4f);
            // Tame sits about 15 degrees off and within reach, so only its tamed flag keeps it
            // out.
            Monster("tame", -0.5f, 1.8f).m_tamed = true;
            Monster("walled", -1f, 1f);
            // A thin wall between the player and walled, which is 45 degrees off and about 1.41
            // away, so only line of sight keeps walled out.
            var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.position = new Vector3(-0.5f, 0.9f, 0.5f);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 2f, 0.1f);
            _made.Add(wall);

            // At 35 the 45-degree aside is left out, at 55 it is in, so the angle is measured to
            // each side of forward; results are sorted by distance, putting aside between near and
            // far.
            Assert.Equal(new[] { near, far }, BaseSkillCombat.MeleeTargets(player, 2.5f, 35f));
            Assert.Equal(new[] { near, aside, far }, BaseSkillCombat.MeleeTargets(player, 2.5f, 55f));
            Assert.DoesNotContain(near, BaseSkillCombat.MeleeTargets(player, 2.5f, 180f).Where(t => t.name == "walled" || t.name == "tame" || t.name == "beyond"));
            // Eight monsters at 0.6 to about 0.92, all nearer than near, so the wide swing keeps
            // only those eight and drops the rest.
            for (int i = 0; i < 8; i++) Monster("crowd" + i, 0.1f * i, 0.6f);
            var crowded = BaseSkillCombat.MeleeTargets(player, 2.5f, 180f);
            Assert.Equal(8, crowded.Count);
            Assert.DoesNotContain(far, crowded);
        }
    }
}
