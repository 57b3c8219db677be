/*
 * Runs the yield hooks in process against real components with no tree. A Nested component on each
 * item template fires a queued action when a dropped copy wakes, so a test can read GetDropList
 * from inside the RPC that dropped it. InWorld swaps in a fresh ZNetScene and a TreeYieldHooks,
 * then disposes the hooks, destroys everything made and restores the scene even when the test
 * throws. Bonuses come from values published on peer players' ZDOs, and Count turns a drop list
 * into per-name counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlreLio.Tree;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlreLio.Tests
{
    /// <summary>
    /// The yield hooks in process, as a dedicated server runs them (no tree): each RPC's scope decides what
    /// GetDropList adds, nested RPCs restore the outer scope, a throw pops it, and only listed items gain.
    /// </summary>
    [Collection("Stand-in world")]
    public class YieldScopeTests
    {
        /// <summary>Runs the queued actions, one each time a dropped item wakes in the world (inside the RPC that dropped it).</summary>
        private sealed class Nested : MonoBehaviour
        {
            /// <summary>
            /// This queue is static, so InWorld clears it after each test to keep leftover actions
            /// from firing in a later one; each wake dequeues at most one action.
            /// </summary>
            public static readonly Queue<Action> During = new Queue<Action>();
            private void Awake() { if (During.Count > 0) During.Dequeue()(); }
        }

        private readonly List<GameObject> _made = new List<GameObject>();
        private GameObject _prefabs;

        private GameObject Item(string name, int maxStack = 50)
        {
            var go = new GameObject(name);
            // Templates sit under the inactive _Prefabs object, so they never wake themselves;
            // only dropped copies run Awake and consume the queue.
            go.transform.SetParent(_prefabs.transform, false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name; drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            go.AddComponent<Nested>();
            return go;
        }
        private static DropTable Table(params GameObject[] items) =>
            new DropTable { m_oneOfEach = true, m_drops = items.Select(i => new DropTable.DropData { m_item = i, m_stackMin = 4, m_stackMax = 4, m_weight = 1f }).ToList() };
        private T Thing<T>(string name, long owner = 1) where T : Component
        {
            var go = new GameObject(name); _made.Add(go);
            // The ZDO owner ties a thing to a peer id; Peer relies on it to mark whose player
            // published a bonus.
            go.AddComponent<ZNetView>().GetZDO().SetOwner(owner);
            return go.AddComponent<T>();
        }
        /// <summary>A player of another peer whose client published one yield bonus on its ZDO.</summary>
        private Player Peer(long peer, string key, float bonus)
        {
            var player = Thing<Player>("Peer" + key, peer);
            player.GetComponent<ZNetView>().GetZDO().Set("HESS_Yield_" + key, bonus);
            return player;
        }
        private static HitData Hit(Player attacker)
        {
            var hit = new HitData { m_damage = new DamageTypes { m_chop = 100f, m_pickaxe = 100f }, m_toolTier = 2 };
            hit.SetAttacker(attacker);
            return hit;
        }
        private static Dictionary<string, int> Count(List<GameObject> drops) => drops.GroupBy(d => d.name).ToDictionary(g => g.Key, g => g.Count());

        private void InWorld(Action<TreeYieldHooks> test)
        {
            // The current instance is saved before the new _NetScene replaces it, and restored in
            // finally.
            var scene = ZNetScene.instance;
            _prefabs = new GameObject("_Prefabs"); _prefabs.SetActive(false); _made.Add(_prefabs);
            Thing<ZNetScene>("_NetScene");
            var hooks = new TreeYieldHooks(null);
            try { test(hooks); }
            finally
            {
                hooks.Dispose(); Nested.During.Clear();
                foreach (var go in _made) Object.DestroyImmediate(go);
                foreach (var drop in Object.FindObjectsOfType<Nested>()) Object.DestroyImmediate(drop.gameObject);
                ZNetScene.instance = scene;
            }
        }

        [Fact]
        public void NestedRpcsRestoreTheOuterScopeAndAThrowPopsIt()
        {
            InWorld(_ =>
            {
                GameObject wood = Item("Wood"), ore = Item("CopperOre");
                var mixed = Table(wood, ore);
                var tree = Thing<TreeBase>("Beech1"); tree.m_dropWhenDestroyed = Table(wood);
                var rock = Thing<MineRock5>("rock4_copper"); rock.m_dropWhenDestroyed = Table(ore);
                Player cutter = Peer(2, "Wood", 0.5f), miner = Peer(3, "Ore", 0.5f);
                Dictionary<string, int> inner = null, outer = null;
                // The tree's drop wakes inside the tree's RPC and hits the rock; the rock's drop wakes inside the rock's RPC.
                Nested.During.Enqueue(() => { rock.Damage(Hit(miner)); outer = Count(mixed.GetDropList(2)); });
                Nested.During.Enqueue(() => inner = Count(mixed.GetDropList(2)));
                tree.Damage(Hit(cutter));
                Assert.Equal(new Dictionary<string, int> { ["Wood"] = 4, ["CopperOre"] = 6 }, inner);
                Assert.Equal(new Dictionary<string, int> { ["Wood"] = 6, ["CopperOre"] = 4 }, outer);

                // A tree with no drop table throws inside its RPC; the scope is popped all the same.
                var second = Thing<TreeBase>("Beech1"); second.m_dropWhenDestroyed = null;
                Assert.ThrowsAny<Exception>(() => second.Damage(Hit(cutter)));
                // After the throw no scope remains, so every item drops its base 4.
                Assert.Equal(new Dictionary<string, int> { ["Wood"] = 4, ["CopperOre"] = 4 }, Count(mixed.GetDropList(2)));
            });
        }
    
        [Fact]
        public void OnlyListedItemsOfTheScopesKindGainAndACropStaysWithinItsMaxStack()
        {
            InWorld(_ =>
            {
                GameObject wood = Item("Wood"), fine = Item("FineWood"), resin = Item("Resin"), ore = Item("CopperOre"), scrap = Item("IronScrap"), stone = Item("Stone");
                var mixed = Table(wood, fine, resin, ore, scrap, stone);
                var tree = Thing<TreeBase>("Beech1"); tree.m_dropWhenDestroyed = Table(wood);
                var rock = Thing<MineRock>("MineRock_Tin"); rock.m_dropWhenDestroyed = Table(ore);
                Player cutter = Peer(2, "Wood", 0.5f), miner = Peer(3, "Ore", 0.5f);
                Dictionary<string, int> woodScope = null, oreScope = null;
                // Each action is enqueued just before its hit, so it fires inside the matching
                // RPC.
                Nested.During.Enqueue(() => woodScope = Count(mixed.GetDropList(6)));
                tree.Damage(Hit(cutter));
                Nested.During.Enqueue(() => oreScope = Count(mixed.GetDropList(6)));
                rock.Damage(Hit(miner));
                // The wood scope raises Wood and FineWood but not Resin. The ore scope raises
                // CopperOre and IronScrap but not Stone, and it does so under MineRock as well as
                // MineRock5.
                Assert.Equal(new Dictionary<string, int> { ["Wood"] = 6, ["FineWood"] = 6, ["Resin"] = 4, ["CopperOre"] = 4, ["IronScrap"] = 4, ["Stone"] = 4 }, woodScope);
                Assert.Equal(new Dictionary<string, int> { ["Wood"] = 4, ["FineWood"] = 4, ["Resin"] = 4, ["CopperOre"] = 6, ["IronScrap"] = 6, ["Stone"] = 4 }, oreScope);

                // The picker is the player whose ZDO the sender owns; a pick's drop table gains nothing, only the picked stack does.
                Peer(4, "Harvest", 0.5f);
                int Pick(GameObject item)
                {
                    var plant = Thing<Pickable>("Pickable"); plant.m_itemPrefab = item; plant.m_amount = 4;
                    Dictionary<string, int> during = null;
                    Nested.During.Enqueue(() => during = Count(mixed.GetDropList(6)));
                    // The pick is routed with sender 4, the peer that published the Harvest bonus;
                    // during the pick the drop table still gives 4 of everything.
                    plant.GetComponent<ZNetView>().HandleRoutedRPC(4, "RPC_Pick", 0);
                    Assert.All(during.Values, n => Assert.Equal(4, n));
                    // Returns the stack of the one dropped copy of this item.
                    return Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == item.name + "(Clone)").m_itemData.m_stack;
                }
                // 4 with a 0.5 bonus gives 6; Carrot's max stack of 4 caps it at 4; Flint is not a
                // listed item and stays at 4.
                Assert.Equal(6, Pick(Item("Blueberries")));
                Assert.Equal(4, Pick(Item("Carrot", 4)));
                Assert.Equal(4, Pick(Item("Flint")));
            });
        }
    }
}
