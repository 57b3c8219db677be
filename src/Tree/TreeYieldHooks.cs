/*
 * Adds extra wood, ore and harvest drops from skill-tree yield bonuses. Prefixes on the tree, log,
 * rock and pickable RPC handlers push a Scope holding the acting player's capped bonus onto a
 * thread-static stack. A finalizer pops that scope even when the handler throws, and the drop
 * hooks read the innermost scope. The local player's bonus comes from the tree. Other players'
 * bonuses are read from floats that each client writes to its own player ZDO about every half
 * second. Tick must run regularly for that publishing, and Dispose resets the published values to
 * zero.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AlreLio.Tree
{
    internal sealed class TreeYieldHooks : IDisposable
    {
        /// <summary>
        /// This is the head of a linked stack of active yield scopes. ThreadStatic gives each
        /// thread its own stack.
        /// </summary>
        [ThreadStatic] private static Scope _scope;
        private static SkillTreeService _tree;
        /// <summary>
        /// Only drops whose prefab name appears in the set for the scope's kind get extra copies.
        /// Matching is exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> Wood = new HashSet<string>(StringComparer.Ordinal) {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood"
        };
        private static readonly HashSet<string> Ore = new HashSet<string>(StringComparer.Ordinal) {
            "CopperOre", "TinOre", "IronScrap", "SilverOre", "FlametalOre", "FlametalOreNew", "CopperScrap", "BlackMetalScrap"
        };
        private static readonly HashSet<string> Harvest = new HashSet<string>(StringComparer.Ordinal) {
            "Carrot", "Turnip", "Onion", "Barley", "Flax", "Raspberry", "Blueberries", "Cloudberry", "Mushroom",
            "MushroomYellow", "MushroomJotunPuffs", "MushroomMagecap", "Vineberry", "Dandelion", "Thistle"
        };
        private readonly Harmony _harmony;
        private Player _advertised;
        private double _nextPublish;

        private enum Kind { Wood, Ore, Harvest }
        private sealed class Scope
        {
            public Scope Previous;
            public Kind Kind;
            public float Bonus;
        }

        public TreeYieldHooks(SkillTreeService tree)
        {
            _tree = tree;
            _harmony = new Harmony("com.obvinia.valheim.epicskillsystem.tree-yield");
            try
            {
                Rpc(typeof(TreeBase), "RPC_Damage", nameof(EnterWood), typeof(long), typeof(HitData));
                Rpc(typeof(TreeLog), "RPC_Damage", nameof(EnterWood), typeof(long), typeof(HitData));
                Rpc(typeof(MineRock), "RPC_Hit", nameof(EnterOre), typeof(long), typeof(HitData), typeof(int));
                Rpc(typeof(MineRock5), "RPC_Damage", nameof(EnterOre), typeof(long), typeof(HitData), typeof(int));
                Rpc(typeof(Pickable), "RPC_Pick", nameof(EnterHarvest), typeof(long), typeof(int));
                _harmony.Patch(Require(typeof(DropTable), "GetDropList", typeof(int)), postfix: new HarmonyMethod(typeof(TreeYieldHooks), nameof(Drops)) { priority = Priority.Last });
                _harmony.Patch(Require(typeof(Pickable), "Drop", typeof(GameObject), typeof(int), typeof(int)), prefix: new HarmonyMethod(typeof(TreeYieldHooks), nameof(PickDrop)) { priority = Priority.Last });
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private static MethodInfo Require(Type type, string name, params Type[] args) =>
            AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
        private void Rpc(Type type, string name, string prefix, params Type[] args)
        {
            _harmony.Patch(Require(type, name, args), prefix: new HarmonyMethod(typeof(TreeYieldHooks), prefix), finalizer: new HarmonyMethod(typeof(TreeYieldHooks), nameof(Exit)));
        }

        private static string Key(Kind kind) => "HESS_Yield_" + kind;
        /// <summary>
        /// Non-finite bonuses become 0 and all others are held to 0–0.5, whether they come from the
        /// local tree or from published values.
        /// </summary>
        private static float Cap(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp(value, 0f, 0.5f);
        private static float Bonus(Player player, Kind kind)
        {
            if (player == null || player.IsDead()) return 0f;
            if (player == Player.m_localPlayer)
            {
                if (_tree == null || !_tree.Ready || !_tree.Matches(player)) return 0f;
                float value = kind == Kind.Wood ? _tree.Bonuses.WoodYield : kind == Kind.Ore ? _tree.Bonuses.OreYield : _tree.Bonuses.HarvestYield;
                return Cap(value);
            }
            // For other players, the bonus is the value they published. A missing key reads as 0.
            ZNetView view = player.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? Cap(view.GetZDO().GetFloat(Key(kind), 0f)) : 0f;
        }

        private static void Enter(Component instance, Player player, Kind kind, out Scope __state)
        {
            ZNetView view = instance.GetComponent<ZNetView>();
            // The bonus is zero unless this client owns the tree, rock or pickable, so only the
            // owner's handler adds drops.
            __state = new Scope { Previous = _scope, Kind = kind, Bonus = view != null && view.IsValid() && view.IsOwner() ? Bonus(player, kind) : 0f };
            _scope = __state;
        }
        /// <summary>
        /// The attacker is taken from the RPC's HitData argument. An attacker that is not a player
        /// gets no bonus.
        /// </summary>
        private static void EnterWood(Component __instance, HitData __1, out Scope __state) => Enter(__instance, __1?.GetAttacker() as Player, Kind.Wood, out __state);
        private static void EnterOre(Component __instance, HitData __1, out Scope __state) => Enter(__instance, __1?.GetAttacker() as Player, Kind.Ore, out __state);
        /// <summary>
        /// The pick RPC carries only the sender id, so the picker is taken to be the player whose
        /// ZDO that id owns. If no player matches, there is no bonus.
        /// </summary>
        private static void EnterHarvest(Component __instance, long __0, out Scope __state)
        {
            Player owner = null;
            foreach (Player player in Player.GetAllPlayers())
            {
                ZNetView view = player.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetOwner() == __0) { owner = player; break; }
            }
            Enter(__instance, owner, Kind.Harvest, out __state);
        }
        /// <summary>
        /// Restores the outer scope and returns the exception unchanged, so errors from the handler
        /// still propagate.
        /// </summary>
        private static Exception Exit(Exception __exception, Scope __state)
        {
            if (__state != null) _scope = __state.Previous;
            return __exception;
        }

        private static bool Eligible(GameObject prefab, Kind kind)
        {
            return prefab && (kind == Kind.Ore ? Ore : kind == Kind.Wood ? Wood : Harvest).Contains(prefab.name);
        }
        private static void Drops(ref List<GameObject> __result)
        {
            Scope scope = _scope;
            // Harvest scopes are handled in PickDrop instead. Empty lists and lists over 10000
            // entries are left alone.
            if (scope == null || scope.Bonus <= 0f || scope.Kind == Kind.Harvest || __result == null || __result.Count == 0 || __result.Count > 10000) return;
            // Eligible copies are counted per prefab, and each prefab rolls once on its total.
            // Example: 3 Wood with a bonus of 0.25 gives an expected 0.75 extra.
            Dictionary<GameObject, int> original = new Dictionary<GameObject, int>();
            foreach (GameObject item in __result)
            {
                if (!Eligible(item, scope.Kind)) continue;
                original[item] = original.TryGetValue(item, out int count) ? count + 1 : 1;
            }
            // A new list is built so the list returned by GetDropList is not edited in place.
            List<GameObject> result = new List<GameObject>(__result);
            foreach (KeyValuePair<GameObject, int> pair in original)
            {
                int extra = YieldRules.Extra(pair.Value, scope.Bonus, Random.value);
                for (int i = 0; i < extra; i++) result.Add(pair.Key);
            }
            __result = result;
        }

        private static void PickDrop(GameObject __0, ref int __2)
        {
            Scope scope = _scope;
            if (scope == null || scope.Kind != Kind.Harvest || scope.Bonus <= 0f || !Eligible(__0, Kind.Harvest)) return;
            ItemDrop drop = __0.GetComponent<ItemDrop>();
            if (drop == null) return;
            int extra = YieldRules.Extra(__2, scope.Bonus, Random.value);
            // Extra items are limited to the room left in the item's max stack, and never go below
            // zero. Example: with a max stack of 50, picking 48 with 3 extra adds only 2.
            __2 += Math.Min(extra, Math.Max(0, drop.m_itemData.m_shared.m_maxStackSize - __2));
        }

        public void Tick()
        {
            Player player = Player.m_localPlayer;
            // When the local player changes, the previously advertised player's values are reset
            // to zero.
            if (_advertised != null && _advertised != player) Publish(_advertised, 0f, 0f, 0f);
            _advertised = player;
            if (Time.realtimeSinceStartupAsDouble < _nextPublish) return;
            // Publishing is throttled to once every 0.5 s of realtime.
            _nextPublish = Time.realtimeSinceStartupAsDouble + 0.5;
            if (player != null) Publish(player, Bonus(player, Kind.Wood), Bonus(player, Kind.Ore), Bonus(player, Kind.Harvest));
        }
        private static void Publish(Player player, float wood, float ore, float harvest)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            // Only the ZDO owner writes, so this client never writes to other players' objects.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO(); zdo.Set(Key(Kind.Wood), wood); zdo.Set(Key(Kind.Ore), ore); zdo.Set(Key(Kind.Harvest), harvest);
        }
        public void Dispose()
        {
            if (_advertised != null) Publish(_advertised, 0f, 0f, 0f);
            _advertised = null;
            _harmony.UnpatchSelf(); _scope = null; _tree = null;
        }
    }
    public static class YieldRules
    {
        /// <summary>
        /// The expected extra is original × min(bonus, 0.5). Its whole part is always given, and
        /// the fraction is the chance of one more. Example: original 3 with bonus 0.25 gives 0.75,
        /// so a roll of 0.6 adds 1 and a roll of 0.8 adds 0. Out-of-range counts, bad bonuses, or
        /// rolls outside [0, 1) give 0.
        /// </summary>
        public static int Extra(int original, float bonus, float roll)
        {
            if (original <= 0 || original > 10000 || float.IsNaN(bonus) || float.IsInfinity(bonus) || bonus <= 0f ||
                float.IsNaN(roll) || roll < 0f || roll >= 1f) return 0;
            double expected = original * Math.Min(0.5, bonus);
            int whole = (int)Math.Floor(expected);
            return whole + (roll < expected - whole ? 1 : 0);
        }
    }
}
