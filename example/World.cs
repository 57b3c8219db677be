// The start's world: it does BepInEx's part (the plug-in table, then AlreLio loaded as a component)
// and the game's part (ZNetScene and ObjectDB with blank placeholder prefabs, the vanilla-prefabs
// event, the ground and the local player). The example and the tests share this set-up.
using System;
using System.Collections.Generic;
using System.Linq;
using AlreLio;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Holds the set-up state shared by the commands: the local and joined players and the plug-in
    /// host. It also builds and stores the templates that spawns copy.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// Ids used for the local player, the network owner of everything the other peer makes, and
        /// that peer's player.
        /// </summary>
        public const long LocalPlayerId = 1001, OtherPeer = 2, OtherPlayerId = 2002;
        /// <summary>
        /// Keys of the plug-in table. Program's --without compares against these exact strings.
        /// </summary>
        public const string ClassModGuid = "com.obvinia.valheim.epicclasssystem", MmoGuid = "WackyMole.EpicMMOSystem", JotunnGuid = "com.jotunn.jotunn";

        /// <summary>Effect prefabs the plug-in asks ZNetScene for by name; "projectile" ones fly.</summary>
        private static readonly string[] Effects =
        (
            "arrow_iron arrow_projectile arrow_wood bow_projectile_iron bow_projectile_needle bronzespear_projectile fx_eikthyr_forwardshockwave spear_bronze  " +
            "spear_projectile staff_fireball_projectile vfx_Backstab vfx_BloodHit vfx_BonemassDeath vfx_ClubHit vfx_FireballHit vfx_GaldrTable vfx_GodExplosion  " +
            "vfx_HitSparks vfx_Poison vfx_Potion_stamina vfx_Run vfx_ShieldBraker vfx_SledgeHit vfx_Sneak vfx_StaffShield vfx_StaffShield_Initial vfx_SwordHit  " +
            "vfx_TheElderDeath vfx_aoe_burn vfx_aoe_burning vfx_aoe_poison vfx_arrow_hit vfx_blob_attack vfx_blob_destruction vfx_blocked vfx_blood_hit  " +
            "vfx_bloody_slash vfx_bonemass_throw_projectile vfx_bubble_shield vfx_bubble_shield_applied vfx_burl_hit vfx_bush_leaf_puff vfx_club_hit vfx_corrupted  " +
            "vfx_cultist_attack vfx_cultist_fire_trail vfx_edge_wind_streaks vfx_eikthyr_forwardshockwave vfx_eikthyr_stomp vfx_fire_wurt vfx_fireball_hit  " +
            "vfx_footprint_dust vfx_frost_hit vfx_frost_wurt vfx_gdking_rootspawn vfx_gdking_stomp vfx_golem_hit_stone vfx_greydwarf_shaman_heal vfx_ice_hit  " +
            "vfx_lox_hit vfx_obstacle_destroyed_stone vfx_perfectblock vfx_player_heal vfx_player_resurrect vfx_rock_destroyed vfx_run vfx_screamer_roar  " +
            "vfx_seeker_brute_stomp vfx_sledge_hit vfx_smoke vfx_spawn vfx_spawn_large vfx_spear_trail vfx_stonegolem_shards vfx_sword_hit vfx_swords_trail  " +
            "vfx_wolf_hit vfx_wolf_spawn vfx_wraith_spawn"
        ).Split(' ');

        /// <summary>
        /// Null in headless mode.
        /// </summary>
        public Player LocalPlayer { get; private set; }
        /// <summary>
        /// Null until JoinPeer runs. The last join replaces it.
        /// </summary>
        public Player OtherPlayer { get; private set; }
        public GameObject PluginHost { get; private set; }
        /// <summary>
        /// Inactive parent of every template. It keeps their components from running and keeps them
        /// out of FindObjectsOfType.
        /// </summary>
        private GameObject _prefabRoot;

        /// <summary>Brings up everything in the order BepInEx and the game do.</summary>
        public static World Start(bool headless, string classModVersion, ICollection<string> without, ICollection<string> with)
        {
            // A fixed seed makes random rolls repeat from run to run.
            UnityEngine.Random.InitState(42);
            // Set before any plug-in loads, so their start-up code already sees batch mode.
            Application.isBatchMode = headless;
            var world = new World();
            // The other plug-ins are in the table before AlreLio's Awake runs. The scene, the
            // vanilla-prefabs event and the player follow in that order, each needing the one
            // before.
            world.RegisterPlugins(classModVersion, without, with);
            world.LoadPlugin();
            world.BringUpScene(headless);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            world.SpawnLocalPlayer(headless);
            return world;
        }

        private void RegisterPlugins(string classModVersion, ICollection<string> without, ICollection<string> with)
        {
            // One host object carries every plug-in component. Program destroys it at exit.
            var host = new GameObject("BepInEx_Manager");
            Add<ObviniaEpicClassSystem.ObviniaEpicClassSystemPlugin>(host, ClassModGuid, "ObviniaEpicClassSystem", classModVersion, without);
            Add<EpicMMOSystem.EpicMMOSystemPlugin>(host, MmoGuid, "EpicMMOSystem", "1.9.0", without);
            // Jotunn gets only a table entry, with no component, unless its GUID is excluded.
            if (!without.Contains(JotunnGuid)) Chainloader.PluginInfos[JotunnGuid] = new PluginInfo { Metadata = new BepInPlugin(JotunnGuid, "Jotunn", "2.20.0") };
            // Each extra GUID is listed under its own GUID as name, with version 1.0.0 and no
            // component.
            foreach (var guid in with) Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            PluginHost = host;
        }

        /// <summary>
        /// A plug-in whose GUID is in "without" gets neither a component nor a table entry.
        /// </summary>
        private static void Add<T>(GameObject host, string guid, string name, string version, ICollection<string> without) where T : BaseUnityPlugin
        {
            if (without.Contains(guid)) return;
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, version), Location = typeof(T).Assembly.Location };
            // Loading is set only for the span of AddComponent and cleared right after, so no
            // later component sees this info.
            BaseUnityPlugin.Loading = info;
            host.AddComponent<T>();
            BaseUnityPlugin.Loading = null;
            Chainloader.PluginInfos[guid] = info;
        }

        /// <summary>Loads AlreLio as BepInEx does: its PluginInfo first, then the component, so Awake runs.</summary>
        private void LoadPlugin()
        {
            // Reads the GUID, name and version from AlreLioPlugin's own BepInPlugin attribute, so
            // the table entry matches what the plug-in declares.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(AlreLioPlugin), typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = meta, Location = typeof(AlreLioPlugin).Assembly.Location };
            BaseUnityPlugin.Loading = info;
            PluginHost.AddComponent<AlreLioPlugin>();
            BaseUnityPlugin.Loading = null;
            Chainloader.PluginInfos[meta.GUID] = info;
        }

        private void BringUpScene(bool headless)
        {
            _prefabRoot = new GameObject("_Prefabs");
            _prefabRoot.SetActive(false);
            // Items are built first because the drop tables and pickables below look up item
            // templates by name.
            var items = Items();
            var prefabs = new List<GameObject> { PlayerPrefab(), Monster("Greyling", 40f, new DamageTypes { m_slash = 10f }), Monster("Troll", 600f, new DamageTypes { m_blunt = 90f }), Monster("Blob", 50f, new DamageTypes { m_poison = 4f }), Tree("Beech1", 30f), Rock<MineRock5>("rock4_copper", "CopperOre"), Rock<MineRock>("MineRock_Tin", "TinOre"), Pickable("Pickable_Carrot", "Carrot"), Odin(), Workbench() };
            prefabs.AddRange(Effects.Select(EffectPrefab));
            prefabs.AddRange(items);

            var scene = new GameObject("_NetScene");
            // The object stays inactive while the lists are filled. Unity defers Awake for
            // components on an inactive object, so ZNetScene and ObjectDB start with full lists
            // once it is activated below.
            scene.SetActive(false);
            var zns = scene.AddComponent<ZNetScene>();
            zns.m_prefabs.AddRange(prefabs);
            var odb = scene.AddComponent<ObjectDB>();
            odb.m_items.AddRange(items);
            // Three status effects, with times to live of 5, 10 and 5 seconds.
            foreach (var (effect, ttl) in new[] { ("Burning", 5f), ("Poison", 10f), ("Frost", 5f) })
            {
                var se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = se.m_name = effect; se.m_ttl = ttl;
                odb.m_StatusEffects.Add(se);
            }
            scene.SetActive(true);

            // A 1000 × 1 × 1000 box on the terrain layer. Moving it down half a metre below puts
            // its top face at y = 0, where players and spawns stand.
            new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
            var ground = GameObject.Find("Ground").transform; ground.position = new Vector3(0f, -0.5f, 0f);
            // Headless runs get no HUD, camera or GUI set-up.
            if (headless) return;
            MessageHud.instance = new MessageHud();
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            GUIManager.OnSceneLoaded();
        }

        private void SpawnLocalPlayer(bool headless)
        {
            if (headless) return;
            LocalPlayer = SpawnPlayer(Vector3.zero, LocalPlayerId, "Tester");
            // Registered as the game's local player.
            Player.m_localPlayer = LocalPlayer;
        }

        /// <summary>A second player joins 3 m to the local player's right; the other peer owns it.</summary>
        public Player JoinPeer()
        {
            // Without a local player, the peer joins at (3, 0, 0).
            var at = LocalPlayer != null ? LocalPlayer.transform.position + LocalPlayer.transform.right * 3f : new Vector3(3f, 0f, 0f);
            OtherPlayer = SpawnPlayer(at, OtherPlayerId, "Peer");
            // Ownership by OtherPeer makes the player count as the remote peer's, not this
            // machine's.
            OtherPlayer.GetComponent<ZNetView>().GetZDO().SetOwner(OtherPeer);
            return OtherPlayer;
        }

        /// <summary>A networked effect object that the other peer made reaches this machine at its player, with its ZDO: owned by that peer and,
        /// when the peer's AlreLio made it for a class family, flagged as a skill effect of that family.</summary>
        public GameObject PeerEffect(string prefab, string family)
        {
            var other = OtherPlayer ?? throw new InvalidOperationException("no peer has joined");
            var source = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("No prefab " + prefab);
            // Only prefabs carrying a ZNetView can be made with a ZDO. In this world those are the
            // aoe and projectile effects.
            if (source.GetComponent<ZNetView>() == null) throw new ArgumentException(prefab + " is not a networked object");
            // The ZDO is owned by the other peer from the start.
            var zdo = new ZDO(OtherPeer);
            // With an empty family the object arrives unflagged, like an effect the peer did not
            // make for a class.
            if (family.Length > 0) { zdo.Set("HESS_VisualEffect", true); zdo.Set("HESS_VisualFamily", family); }
            return ZNetScene.instance.CreateObject(source, zdo, other.transform.position, other.transform.rotation);
        }

        /// <summary>
        /// Each player starts with one meal (50 health, 50 stamina, 60 eitr) and a Hammer, so
        /// "build" works without "give".
        /// </summary>
        private Player SpawnPlayer(Vector3 at, long id, string name)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
            var player = go.GetComponent<Player>();
            player.SetPlayerID(id, name);
            player.m_foods.Add(new Player.Food { m_name = "Meal", m_health = 50f, m_stamina = 50f, m_eitr = 60f });
            player.m_inventory.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            return player;
        }

        /// <summary>
        /// Copies a template the given metres along the local player's facing, turned to face back
        /// toward them. With the player at the origin facing +Z, "spawn Troll 5" puts it at (0, 0,
        /// 5) facing -Z. Headless spawns measure from the origin along +Z.
        /// </summary>
        public GameObject Spawn(string prefab, float metres)
        {
            var source = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("No prefab " + prefab);
            var from = LocalPlayer != null ? LocalPlayer.transform : null;
            var forward = from != null ? from.forward : Vector3.forward;
            return Object.Instantiate(source, (from != null ? from.position : Vector3.zero) + forward * metres, Quaternion.LookRotation(-forward));
        }

        /// <summary>
        /// Every template is created under the inactive root, on the named layer.
        /// </summary>
        private T Prefab<T>(string name, string layer = "Default") where T : Component
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.SetParent(_prefabRoot.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Local position is relative to the parent, since the child is attached without keeping
        /// world position.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        /// <summary>The player animator's triggers: the cast code's and the weapons' (ItemTable) animations.</summary>
        private static readonly string[] Triggers =
        (
            "attack_dualwield attack_knife_secondary attack_knives attack_mace_secondary attack_polearm_secondary attack_sledge attack_spear attack_swords " +
            "attack_swords_secondary attack_unarmed bow_fire charge crouch dodge gpower inquire shield_down shield_fortify spear_throw sprint staff_cast " +
            "staff_shield staff_slam staff_summon teleport emote_stop"
        ).Split(' ');

        private GameObject PlayerPrefab()
        {
            var view = Prefab<ZNetView>("Player", "character");
            var go = view.gameObject;
            go.AddComponent<ZSyncAnimation>();
            // A 1.8 m capsule centred at 0.9 m, so its base rests on the ground at the player's
            // position.
            var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.4f;
            go.AddComponent<Rigidbody>();
            // The eye sits at 1.6 m, just under the top of the capsule.
            var eye = Child(go, "EyePos", new Vector3(0f, 1.6f, 0f));
            var visual = Child(go, "Visual", Vector3.zero);
            var animator = visual.AddComponent<Animator>();
            // Duplicates are dropped. "staff_shield", for example, is both a listed trigger and an
            // item animation.
            var triggers = Triggers.Concat(ItemAnimations()).Distinct();
            animator.Parameters.AddRange(triggers.Select(t => new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger }));
            animator.Parameters.Add(new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float });
            animator.Parameters.Add(new AnimatorControllerParameter { name = "sideway_speed", type = AnimatorControllerParameterType.Float });
            foreach (var b in new[] { "crouching", "aiming", "blocking", "inWater", "onGround", "equipping" }) animator.Parameters.Add(new AnimatorControllerParameter { name = b, type = AnimatorControllerParameterType.Bool });
            // States holds the same names as the triggers. Program's status command maps the
            // current state's hash back through this list.
            animator.States.AddRange(triggers);
            var armature = Child(visual, "Armature", Vector3.zero);
            // Hand bones hang under Visual/Armature, at 1.2 m height on either side.
            Child(armature, "RightHand", new Vector3(0.3f, 1.2f, 0.2f));
            Child(armature, "LeftHand", new Vector3(-0.3f, 1.2f, 0.2f));
            var player = go.AddComponent<Player>();
            player.m_visual = visual; player.m_eye = eye.transform; player.m_name = "Human";
            return go;
        }

        /// <summary>A monster: a humanoid with its claws or club as its unarmed weapon and a mind that strikes enemies in reach.</summary>
        private GameObject Monster(string name, float health, DamageTypes damage)
        {
            var view = Prefab<ZNetView>(name, "character");
            var go = view.gameObject;
            go.AddComponent<ZSyncAnimation>();
            var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0f, 0.8f, 0f); capsule.height = 1.6f; capsule.radius = 0.5f;
            Child(go, "Visual", Vector3.zero).AddComponent<Animator>();
            var character = go.AddComponent<Humanoid>();
            // The display name is derived from the prefab name, e.g. "Greyling" gives
            // "$enemy_greyling". Every monster shares one faction.
            character.m_name = "$enemy_" + name.ToLowerInvariant(); character.m_health = health; character.m_faction = Character.Faction.ForestMonsters;
            // The attack costs no stamina, so a monster can strike without limit. Its damage is
            // the one given by BringUpScene.
            character.m_unarmedWeapon = new ItemDrop.ItemData { m_shared = { m_name = name + "_attack", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = Skills.SkillType.Unarmed, m_damages = damage, m_attack = new Attack { m_attackAnimation = "attack", m_attackStamina = 0f } } };
            go.AddComponent<MonsterAI>();
            return go;
        }

        /// <summary>
        /// A single drop entry with equal minimum and maximum, so each destruction drops a fixed
        /// count.
        /// </summary>
        private DropTable Drops(string item, int min, int max) =>
            new DropTable { m_drops = { new DropTable.DropData { m_item = ItemPrefab(item), m_stackMin = min, m_stackMax = max, m_weight = 1f } } };

        private GameObject Tree(string name, float health)
        {
            var view = Prefab<ZNetView>(name, "static_solid");
            // An 8 m tall trunk standing on its base.
            var capsule = view.gameObject.AddComponent<CapsuleCollider>(); capsule.height = 8f; capsule.radius = 0.4f; capsule.center = new Vector3(0f, 4f, 0f);
            var tree = view.gameObject.AddComponent<TreeBase>();
            tree.m_health = health; tree.m_dropWhenDestroyed = Drops("Wood", 3, 3);
            return view.gameObject;
        }

        /// <summary>
        /// The generic breakable type lets the copper and tin rocks use different component classes
        /// with the same set-up: 30 health and 4 ore.
        /// </summary>
        private GameObject Rock<T>(string name, string ore) where T : Breakable
        {
            var view = Prefab<ZNetView>(name, "static_solid");
            view.gameObject.AddComponent<SphereCollider>().radius = 1.2f;
            var rock = view.gameObject.AddComponent<T>();
            rock.m_health = 30f; rock.m_dropWhenDestroyed = Drops(ore, 4, 4);
            return view.gameObject;
        }

        private GameObject Pickable(string name, string item)
        {
            var view = Prefab<ZNetView>(name, "item");
            view.gameObject.AddComponent<SphereCollider>().radius = 0.3f;
            var pickable = view.gameObject.AddComponent<global::Pickable>();
            // Each pick yields 3 of the item.
            pickable.m_itemPrefab = ItemPrefab(item); pickable.m_amount = 3;
            return view.gameObject;
        }

        private GameObject Odin()
        {
            var view = Prefab<ZNetView>("NPC_Odin", "character");
            var go = view.gameObject;
            var model = Child(go, "model", Vector3.zero);
            // Odin's collider sits on a child model rather than the root.
            var capsule = model.AddComponent<CapsuleCollider>(); capsule.height = 2.6f; capsule.center = new Vector3(0f, 1.3f, 0f);
            // The aura particles and the light are what "look NPC_Odin" prints.
            Child(go, "Aura", new Vector3(0f, 1f, 0f)).AddComponent<ParticleSystem>();
            Child(go, "Light", new Vector3(0f, 2f, 0f)).AddComponent<Light>();
            go.AddComponent<global::Odin>();
            return go;
        }

        private GameObject Workbench()
        {
            var view = Prefab<ZNetView>("piece_workbench", "piece");
            view.gameObject.AddComponent<BoxCollider>();
            var piece = view.gameObject.AddComponent<Piece>();
            // The icon is a blank 64 × 64 texture named "workbench_icon".
            piece.m_name = "$piece_workbench"; piece.m_icon = Sprite.Create(new Texture2D(64, 64) { name = "workbench_icon" }, new Rect(0, 0, 64, 64), Vector2.one * 0.5f);
            view.gameObject.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            return view.gameObject;
        }

        private GameObject EffectPrefab(string name)
        {
            var fx = Prefab<ParticleSystem>(name, "effect");
            // Lingering area effects are networked objects, seen by every peer, and started by whoever spawns them.
            if (name.StartsWith("vfx_aoe_")) { fx.gameObject.AddComponent<ZNetView>(); var main = fx.main; main.playOnAwake = false; }
            // Names containing "projectile" or starting with "arrow_" or "spear_" become flying
            // objects. "spear_bronze" does; "vfx_spear_trail" does not.
            if (!name.Contains("projectile") && !name.StartsWith("arrow_") && !name.StartsWith("spear_")) return fx.gameObject;
            fx.gameObject.AddComponent<ZNetView>();
            // Gravity is off, so a projectile keeps its launch direction.
            fx.gameObject.AddComponent<Rigidbody>().useGravity = false;
            fx.gameObject.AddComponent<Projectile>();
            return fx.gameObject;
        }

        /// <summary>
        /// Filled by Items. ItemPrefab throws for a name that is not in ItemTable.
        /// </summary>
        private readonly Dictionary<string, GameObject> _items = new Dictionary<string, GameObject>();
        private GameObject ItemPrefab(string name) => _items[name];

        /// <summary>
        /// Every non-empty primary and secondary animation from ItemTable. Player triggers are
        /// built from these.
        /// </summary>
        private static IEnumerable<string> ItemAnimations() => ItemTable.Select(i => i.primary).Concat(ItemTable.Select(i => i.secondary)).Where(a => a.Length > 0);

        /// <summary>Item name, type, skill, damage (slash, blunt, pierce, chop, pickaxe, fire, lightning), attack stamina and eitr, ammo type, max stack, animations.</summary>
        private static readonly (string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float[] dmg, float stamina, float eitr, string ammo, int stack, string primary, string secondary)[] ItemTable =
        {
            ("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, new[] { 35f, 0, 0, 0, 0, 0, 0 }, 10, 0, "", 1, "swing_longsword", "sword_secondary"),
            ("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, new[] { 55f, 0, 0, 0, 0, 0, 0 }, 12, 0, "", 1, "swing_longsword", "sword_secondary"),
            ("THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords, new[] { 110f, 0, 0, 0, 0, 0, 0 }, 18, 0, "", 1, "greatsword", "greatsword_secondary"),
            ("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, new[] { 30f, 0, 0, 30, 0, 0, 0 }, 10, 0, "", 1, "swing_axe", "axe_secondary"),
            ("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, new[] { 0f, 0, 12, 0, 20, 0, 0 }, 10, 0, "", 1, "swing_pickaxe", ""),
            ("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, new[] { 12f, 0, 12, 0, 0, 0, 0 }, 8, 0, "", 1, "knife_stab", "knife_secondary"),
            ("MaceBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, new[] { 0f, 35, 0, 0, 0, 0, 0 }, 10, 0, "", 1, "swing_axe", "mace_secondary"),
            ("SledgeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, new[] { 0f, 70, 0, 0, 0, 0, 0 }, 20, 0, "", 1, "swing_sledge", ""),
            ("AtgeirBronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, new[] { 0f, 0, 40, 0, 0, 0, 0 }, 14, 0, "", 1, "atgeir", "atgeir_secondary"),
            ("SpearBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, new[] { 0f, 0, 35, 0, 0, 0, 0 }, 10, 0, "", 1, "spear_poke", "spear_throw"),
            ("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, new[] { 0f, 0, 22, 0, 0, 0, 0 }, 4, 0, "arrow", 1, "bow_fire", ""),
            ("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows, new[] { 0f, 0, 70, 0, 0, 0, 0 }, 6, 0, "bolt", 1, "crossbow_fire", ""),
            ("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, new[] { 0f, 0, 0, 0, 0, 50, 0 }, 0, 20, "", 1, "staff_fireball", ""),
            ("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, new[] { 0f, 0, 0, 0, 0, 0, 20 }, 0, 5, "", 1, "staff_rapidfire", ""),
            ("StaffShield", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 30, "", 1, "staff_shield", ""),
            ("StaffSkeleton", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 40, "", 1, "staff_summon", ""),
            ("ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 0, "", 1, "", ""),
            ("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, new[] { 0f, 0, 22, 0, 0, 0, 0 }, 0, 0, "arrow", 100, "", ""),
            ("BoltBone", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Crossbows, new[] { 0f, 0, 32, 0, 0, 0, 0 }, 0, 0, "bolt", 100, "", ""),
            ("Hammer", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 0, "", 1, "", ""),
            ("Wood", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 0, "", 50, "", ""),
            ("CopperOre", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 0, "", 30, "", ""),
            ("TinOre", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 0, "", 30, "", ""),
            ("Carrot", ItemDrop.ItemData.ItemType.Consumable, Skills.SkillType.None, new[] { 0f, 0, 0, 0, 0, 0, 0 }, 0, 0, "", 4, "", ""),
        };

        private List<GameObject> Items()
        {
            // An empty piece table, given to the Hammer below as its build table.
            var table = Prefab<PieceTable>("_HammerPieceTable");
            var list = new List<GameObject>();
            foreach (var i in ItemTable)
            {
                var drop = Prefab<ZNetView>(i.name, "item").gameObject.AddComponent<ItemDrop>();
                drop.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
                var s = drop.m_itemData.m_shared;
                s.m_name = i.name; s.m_itemType = i.type; s.m_skillType = i.skill; s.m_ammoType = i.ammo; s.m_maxStackSize = i.stack;
                // The damage array follows the column order in ItemTable's summary. AxeBronze's 30
                // at index 3 is chop damage.
                s.m_damages = new DamageTypes { m_slash = i.dmg[0], m_blunt = i.dmg[1], m_pierce = i.dmg[2], m_chop = i.dmg[3], m_pickaxe = i.dmg[4], m_fire = i.dmg[5], m_lightning = i.dmg[6] };
                // Tier 2 goes to anything with chop or pickaxe damage (AxeBronze, PickaxeAntler);
                // all others get 0.
                s.m_toolTier = i.dmg[3] > 0 || i.dmg[4] > 0 ? 2 : 0;
                s.m_attack = new Attack { m_attackAnimation = i.primary, m_attackStamina = i.stamina, m_attackEitr = i.eitr };
                // The secondary attack costs double. SwordIron's 12 stamina becomes 24, and
                // StaffFireball's 20 eitr becomes 40.
                s.m_secondaryAttack = new Attack { m_attackAnimation = i.secondary, m_attackStamina = i.stamina * 2f, m_attackEitr = i.eitr * 2f };
                // Shields get 4 armour and 10 block power.
                if (i.type == ItemDrop.ItemData.ItemType.Shield) { s.m_armor = 4f; s.m_blockPower = 10f; }
                if (i.name == "Hammer") s.m_buildPieces = table;
                // The drop prefab points back at its own template, so items dropped later are
                // copies of it.
                drop.m_itemData.m_dropPrefab = drop.gameObject;
                _items[i.name] = drop.gameObject;
                list.Add(drop.gameObject);
            }
            return list;
        }

        /// <summary>The nearest live object made from a prefab (by its name), or null.</summary>
        public GameObject Nearest(string prefab)
        {
            // Distances are measured from the local player, or from the origin when there is none.
            var from = LocalPlayer != null ? LocalPlayer.transform.position : Vector3.zero;
            // Only root-level objects whose name ends in "(Clone)" count. That excludes the
            // templates and child objects. The closest one wins.
            return Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(g => Utils.GetPrefabName(g) == prefab && g.name.EndsWith("(Clone)") && g.transform.parent == null)
                .OrderBy(g => Vector3.Distance(g.transform.position, from)).FirstOrDefault();
        }
    }
}
