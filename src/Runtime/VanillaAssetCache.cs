/*
 * Resolves the game's built-in attack animations and visual-effect prefabs once its scene and
 * object database are awake, then spawns, syncs and removes those effects and animator poses for
 * skills. Initialize registers the single active cache and hooks Jotunn's vanilla-prefab event
 * plus Harmony postfixes on ZNetScene, ObjectDB, ZNetView and Player. Each hook rebuilds the
 * static Animations and Effects tables when the scene or database instance changes.
 * TryCreateEffect chooses between spawning the networked prefab itself and a stripped, inactive
 * local template, and DestroyEffect undoes either case. Animation helpers send triggers, run speed
 * and crouch through ZSyncAnimation, then re-apply them on the local Animator after each
 * Player.Update until they expire.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace AlreLio.Runtime
{
    /// <summary>
    /// One instance at a time may be active. Initialize enforces this through the static _instance,
    /// because the Harmony postfixes are static and route every game callback to that one instance.
    /// </summary>
    internal sealed class VanillaAssetCache : IDisposable
    {
        /// <summary>
        /// Skill animation profiles used as keys into the static Animations table. Most values are
        /// filled from a weapon's attack in CacheAfterInitialization, while Guardian and Dodge are
        /// assigned fixed trigger names there.
        /// </summary>
        internal enum Animation : int
        {
            PolearmSpin = 0,
            SpearThrow = 1,
            BowFire = 2,
            StaffCast = 3,
            Melee = 4,
            Greatsword = 5,
            Guardian = 6,
            Dodge = 7,
            HammerSlam = 8,
            ShieldCast = 9,
            DaggerStab = 10,
            DaggerLeap = 11,
            MaceSmash = 12,
            Run = 13
        }
        /// <summary>
        /// Handle returned by TryCreateEffect and later passed to DestroyEffect. Networked is true
        /// only when the spawned object is the prefab's own ZNetView-carrying copy, so
        /// DestroyEffect knows whether to remove it through ZNetScene.
        /// </summary>
        internal readonly struct SpawnedEffect
        {
            public readonly GameObject Instance; public readonly bool Networked;
            public SpawnedEffect(GameObject instance,bool networked){Instance=instance;Networked=networked;}
        }
        /// <summary>
        /// A resolved prefab for one request key. Networked is true when any child, including
        /// inactive ones, has a ZNetView. AttachedTemplate is built lazily by the AttachedTemplate
        /// method and destroyed by ReleaseTemplates.
        /// </summary>
        private sealed class CachedEffect { public readonly GameObject Prefab; public readonly bool Networked; public GameObject AttachedTemplate;
            public CachedEffect(GameObject prefab){Prefab=prefab;Networked=prefab.GetComponentInChildren<ZNetView>(true)!=null;} }

        /// <summary>
        /// Describes how to find the prefab for one effect key. ExactNames are tried in order and
        /// the first valid one wins. Each TokenFallbacks entry is a set of substrings that a
        /// registered prefab name must all contain, and it is tried only when no exact name works.
        /// AllowProjectile lets prefabs that have a Projectile component pass ValidPrefab.
        /// </summary>
        private sealed class EffectRequest
        {
            public readonly string Key;
            public readonly string[] ExactNames;
            public readonly string[][] TokenFallbacks;
            public readonly bool AllowProjectile;
            public EffectRequest(string key, string[] exactNames, bool allowProjectile=false, params string[][] tokenFallbacks)
            {Key=key;ExactNames=exactNames;TokenFallbacks=tokenFallbacks;AllowProjectile=allowProjectile;}
        }

        /// <summary>
        /// The active cache that the static Harmony postfixes forward to. It is set in Initialize
        /// and cleared in Dispose only when it still points to this object.
        /// </summary>
        private static VanillaAssetCache _instance;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Inactive, scene-persistent parent that holds every stripped template, created on first
        /// use by AttachedTemplate.
        /// </summary>
        private GameObject _templateRoot;
        /// <summary>
        /// Guards the event subscription and the Harmony patches so that repeated Initialize calls
        /// do not register them twice. Dispose resets it so a later Initialize can hook again.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Instance IDs of the ZNetScene and ObjectDB the tables were last built from. An ObjectDB
        /// id of 0 means no awake database was available at that time.
        /// </summary>
        private int _lastSceneId;
        private int _lastObjectDbId;
        public bool Ready { get; private set; }
        private readonly Harmony _harmony=new Harmony("com.obvinia.valheim.epicskillsystem.vanilla-assets");
        /// <summary>
        /// Animations, cachedVFX and Effects are static and shared by any instance, so a rebuild or
        /// Dispose clears them for all callers.
        /// </summary>
        private static readonly Dictionary<Animation,string> Animations=new Dictionary<Animation,string>();
        /// <summary>
        /// Every prefab found by exact name during the last rebuild, including ones ValidPrefab
        /// later rejects. ValidPrefab reads this before asking the scene again.
        /// </summary>
        private static readonly Dictionary<string,GameObject> cachedVFX=new Dictionary<string,GameObject>(StringComparer.Ordinal);
        private static readonly Dictionary<string,CachedEffect> Effects=new Dictionary<string,CachedEffect>(StringComparer.Ordinal);
        /// <summary>
        /// Per-player Time.time deadline until which ReassertRun keeps forward_speed at 4.
        /// </summary>
        private readonly Dictionary<Player,float> _runPoses=new Dictionary<Player,float>();
        /// <summary>
        /// Animator parameter names per player, split by type by TryAnimator. Play methods check
        /// these sets so they never touch a parameter the controller lacks.
        /// </summary>
        private readonly Dictionary<Player,HashSet<string>> _floatNames=new Dictionary<Player,HashSet<string>>();
        /// <summary>
        /// Until is the Time.time deadline. Previous is the crouching value read when the pose
        /// started, which is restored when the pose ends.
        /// </summary>
        private sealed class CrouchPose{ public float Until; public bool Previous; }
        private readonly Dictionary<Player,CrouchPose> _crouchPoses=new Dictionary<Player,CrouchPose>();
        private readonly Dictionary<Player,HashSet<string>> _boolNames=new Dictionary<Player,HashSet<string>>();
        private readonly Dictionary<Player,HashSet<string>> _triggerNames=new Dictionary<Player,HashSet<string>>();
        private readonly Dictionary<Player,Animator> _animators=new Dictionary<Player,Animator>();
        /// <summary>
        /// A trigger sent to the local player that ReassertLocalTrigger sets again directly on the
        /// Animator, for RemainingPostUpdates more Player.Update calls.
        /// </summary>
        private sealed class HeldTrigger
        {
            public string Trigger=string.Empty;
            public int RemainingPostUpdates;
        }
        private readonly Dictionary<Player,HeldTrigger> _heldTriggers=new Dictionary<Player,HeldTrigger>();
        /// <summary>
        /// Lookup table for every effect key TryCreateEffect accepts, with prefab names in
        /// preference order. Names that differ only in spelling or case, such as vfx_sword_hit and
        /// vfx_SwordHit, are both listed so whichever one the scene registers can be found. Entries
        /// marked true may resolve to projectile prefabs.
        /// </summary>
        private static readonly EffectRequest[] Requests=new EffectRequest[]{
            new EffectRequest("berserker_slash",new[]{"vfx_bloody_slash","vfx_swords_trail","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("divineknight_wall",new[]{"vfx_ShieldBraker","vfx_obstacle_destroyed_stone"}),
            new EffectRequest("divineknight_light",new[]{"vfx_player_resurrect"}),
            new EffectRequest("arbiter_fire",new[]{"vfx_aoe_burn"}),
            new EffectRequest("arbiter_lightning",new[]{"vfx_eikthyr_forwardshockwave"}),
            new EffectRequest("seraph_heal",new[]{"vfx_player_heal"}),
            new EffectRequest("seraph_stars",new[]{"vfx_player_resurrect","vfx_HitSparks"}),
            new EffectRequest("nightreaper_darkness",new[]{"vfx_edge_wind_streaks","vfx_aoe_poison"}),
            new EffectRequest("nightreaper_black",new[]{"vfx_bloody_slash","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("nightreaper_crimson",new[]{"vfx_bloody_slash","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("swordsaint_cuts",new[]{"vfx_swords_trail","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("swordsaint_sparks",new[]{"vfx_HitSparks","vfx_club_hit"}),
            new EffectRequest("voidwalker_shatter",new[]{"vfx_greydwarf_shaman_heal"}),
            new EffectRequest("voidwalker_ring",new[]{"vfx_player_resurrect"}),
            new EffectRequest("voidwalker_screen",new[]{"vfx_greydwarf_shaman_heal"}),
            new EffectRequest("windrunner_barrage",new[]{"vfx_edge_wind_streaks","vfx_spear_trail"}),
            new EffectRequest("windrunner_borders",new[]{"vfx_edge_wind_streaks","vfx_spear_trail"}),
            new EffectRequest("windrunner_burst",new[]{"vfx_stonegolem_shards","vfx_golem_hit_stone"}),
            new EffectRequest("primalking_alpha",new[]{"vfx_lox_hit"}),
            new EffectRequest("primalking_echo",new[]{"vfx_wolf_spawn","vfx_wraith_spawn"}),
            new EffectRequest("deadeye_tunnel",new[]{"vfx_sledge_hit"}),
            new EffectRequest("deadeye_boom",new[]{"vfx_arrow_hit","vfx_HitSparks"}),
            new EffectRequest("arcanist_meteors",new[]{"vfx_aoe_burn"}),
            new EffectRequest("arcanist_blizzard",new[]{"vfx_frost_wurt","vfx_ice_hit","vfx_HitSparks"}),
            new EffectRequest("arcanist_lightning",new[]{"vfx_eikthyr_forwardshockwave"}),
            new EffectRequest("abysslord_void",new[]{"vfx_blob_destruction"}),
            new EffectRequest("abysslord_lines",new[]{"vfx_aoe_poison","vfx_eikthyr_forwardshockwave"}),
            new EffectRequest("astralsage_supernova",new[]{"vfx_player_resurrect"}),
            new EffectRequest("immortal_eruption",new[]{"vfx_lox_hit","vfx_seeker_brute_stomp"}),
            new EffectRequest("immortal_arcs",new[]{"vfx_eikthyr_forwardshockwave"}),
            new EffectRequest("conqueror_stone",new[]{"vfx_stonegolem_shards","vfx_golem_hit_stone"}),
            new EffectRequest("conqueror_pillar",new[]{"vfx_player_resurrect"}),
            new EffectRequest("aegis_dome",new[]{"vfx_bubble_shield_applied","vfx_bubble_shield"}),
            new EffectRequest("aegis_shards",new[]{"vfx_stonegolem_shards","vfx_golem_hit_stone"}),
            new EffectRequest("crusader_wall",new[]{"vfx_ShieldBraker","vfx_obstacle_destroyed_stone"}),
            new EffectRequest("crusader_glow",new[]{"vfx_player_resurrect"}),
            new EffectRequest("crusader_wave",new[]{"vfx_eikthyr_forwardshockwave"}),
            new EffectRequest("justicar_flame",new[]{"vfx_aoe_burn"}),
            new EffectRequest("justicar_verdict",new[]{"vfx_player_resurrect"}),
            new EffectRequest("justicar_aura",new[]{"vfx_player_heal"}),
            new EffectRequest("justicar_sparks",new[]{"vfx_HitSparks","vfx_club_hit"}),
            new EffectRequest("saint_dome",new[]{"vfx_player_heal"}),
            new EffectRequest("saint_stars",new[]{"vfx_player_resurrect","vfx_HitSparks"}),
            new EffectRequest("saint_resurrection",new[]{"vfx_player_resurrect"}),
            new EffectRequest("saint_flash",new[]{"vfx_player_resurrect"}),
            new EffectRequest("shadowblade_smoke",new[]{"vfx_wraith_spawn","vfx_blob_destruction"}),
            new EffectRequest("shadowblade_poison",new[]{"vfx_aoe_poison","vfx_blob_destruction"}),
            new EffectRequest("shadowblade_nightfall",new[]{"vfx_blob_destruction"}),
            new EffectRequest("blademaster_wind",new[]{"vfx_edge_wind_streaks","vfx_spear_trail"}),
            new EffectRequest("blademaster_swords",new[]{"vfx_swords_trail","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("blademaster_flash",new[]{"vfx_club_hit","vfx_HitSparks"}),
            new EffectRequest("phantom_mirage",new[]{"vfx_spawn","vfx_wraith_spawn"}),
            new EffectRequest("phantom_shards",new[]{"vfx_greydwarf_shaman_heal","vfx_spear_trail"}),
            new EffectRequest("pathfinder_spikes",new[]{"vfx_stonegolem_shards","vfx_golem_hit_stone"}),
            new EffectRequest("pathfinder_scan",new[]{"vfx_screamer_roar","vfx_eikthyr_stomp"}),
            new EffectRequest("beastlord_alpha",new[]{"vfx_lox_hit","vfx_seeker_brute_stomp"}),
            new EffectRequest("beastlord_green",new[]{"vfx_bloody_slash","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("beastlord_orange",new[]{"vfx_bloody_slash","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("sharpshooter_wind",new[]{"vfx_edge_wind_streaks","bow_projectile_needle"},true),
            new EffectRequest("sharpshooter_boom",new[]{"vfx_arrow_hit","vfx_HitSparks"}),
            new EffectRequest("archmage_meteor",new[]{"vfx_aoe_burn"}),
            new EffectRequest("archmage_blizzard",new[]{"vfx_frost_wurt","vfx_ice_hit","vfx_HitSparks"}),
            new EffectRequest("archmage_beam",new[]{"vfx_eikthyr_forwardshockwave"}),
            new EffectRequest("occultist_shadow",new[]{"vfx_blob_destruction","vfx_blob_attack"}),
            new EffectRequest("occultist_void",new[]{"vfx_aoe_poison","vfx_blob_attack"}),
            new EffectRequest("occultist_malady",new[]{"vfx_aoe_poison","vfx_blob_attack"}),
            new EffectRequest("occultist_lines",new[]{"vfx_edge_wind_streaks","bow_projectile_needle"},true),
            new EffectRequest("highsorcerer_missile",new[]{"staff_fireball_projectile"},true),
            new EffectRequest("highsorcerer_singularity",new[]{"vfx_player_resurrect","vfx_aoe_burn"}),
            new EffectRequest("warlord_slash",new[]{"vfx_bloody_slash","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("warlord_trail",new[]{"vfx_swords_trail","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("warlord_impact",new[]{"vfx_seeker_brute_stomp","vfx_BloodHit"}),
            new EffectRequest("champion_focus",new[]{"vfx_club_hit","vfx_HitSparks"}),
            new EffectRequest("champion_stone",new[]{"vfx_stonegolem_shards","vfx_golem_hit_stone"}),
            new EffectRequest("champion_slam",new[]{"vfx_sledge_hit"}),
            new EffectRequest("guardian_phalanx",new[]{"vfx_stonegolem_shards","vfx_golem_hit_stone"}),
            new EffectRequest("guardian_runes",new[]{"vfx_obstacle_destroyed_stone","vfx_golem_hit_stone"}),
            new EffectRequest("guardian_dome",new[]{"vfx_bubble_shield_applied","vfx_StaffShield"}),
            new EffectRequest("cleric_purify",new[]{"vfx_player_resurrect","vfx_ShieldBraker","vfx_sledge_hit"}),
            new EffectRequest("cleric_heal",new[]{"vfx_player_heal","vfx_player_resurrect"}),
            new EffectRequest("cleric_stars",new[]{"vfx_HitSparks","vfx_player_resurrect"}),
            new EffectRequest("inquisitor_chain",new[]{"vfx_spear_trail","vfx_eikthyr_forwardshockwave","bow_projectile_needle"},true),
            new EffectRequest("inquisitor_fire",new[]{"vfx_aoe_burn"}),
            new EffectRequest("inquisitor_flash",new[]{"vfx_player_resurrect","vfx_aoe_burn"}),
            new EffectRequest("templar_barrier",new[]{"vfx_ShieldBraker","vfx_player_resurrect","vfx_StaffShield"}),
            new EffectRequest("templar_heal",new[]{"vfx_player_heal","vfx_player_resurrect"}),
            new EffectRequest("templar_electric",new[]{"vfx_eikthyr_forwardshockwave","vfx_eikthyr_stomp"}),
            new EffectRequest("trickster_smoke",new[]{"vfx_spawn","vfx_blob_destruction","vfx_blob_attack"}),
            new EffectRequest("trickster_mirage",new[]{"vfx_wraith_spawn","vfx_spawn"}),
            new EffectRequest("trickster_shard",new[]{"vfx_spear_trail","bow_projectile_needle","vfx_greydwarf_shaman_heal"},true),
            new EffectRequest("duelist_flash",new[]{"vfx_club_hit","vfx_HitSparks"}),
            new EffectRequest("duelist_slash",new[]{"vfx_edge_wind_streaks","bow_projectile_needle"},true),
            new EffectRequest("assassin_phantom",new[]{"vfx_wraith_spawn","vfx_blob_destruction","vfx_blob_attack"}),
            new EffectRequest("assassin_execution",new[]{"vfx_seeker_brute_stomp","vfx_blood_hit","vfx_BloodHit"}),
            new EffectRequest("marksman_line",new[]{"vfx_edge_wind_streaks","bow_projectile_needle"},true),
            new EffectRequest("beastmaster_jaw",new[]{"vfx_wolf_hit","vfx_seeker_brute_stomp","vfx_golem_hit_stone"}),
            new EffectRequest("beastmaster_pack",new[]{"vfx_cultist_fire_trail","vfx_wolf_spawn","vfx_cultist_attack"}),
            new EffectRequest("ranger_hailstorm",new[]{"vfx_arrow_hit","vfx_rock_destroyed","vfx_HitSparks"}),
            new EffectRequest("sorcerer_orb",new[]{"staff_fireball_projectile","vfx_eikthyr_forwardshockwave"},true),
            new EffectRequest("sorcerer_overload",new[]{"vfx_player_resurrect","vfx_aoe_burn"}),
            new EffectRequest("warlock_miasma",new[]{"vfx_aoe_poison","vfx_blob_destruction","vfx_blob_attack"}),
            new EffectRequest("warlock_decay",new[]{"vfx_corrupted","vfx_seeker_brute_stomp","vfx_golem_hit_stone"}),
            new EffectRequest("elementalist_burn",new[]{"vfx_aoe_burn"}),
            new EffectRequest("elementalist_frost",new[]{"vfx_frost_wurt","vfx_ice_hit","vfx_frost_hit","vfx_HitSparks"}),
            new EffectRequest("protector_barrier",new[]{"vfx_ShieldBraker","vfx_sledge_hit"}),
            new EffectRequest("protector_stones",new[]{"vfx_stonegolem_shards","vfx_rock_destroyed","vfx_golem_hit_stone"}),
            new EffectRequest("gladiator_retribution",new[]{"vfx_club_hit","vfx_sledge_hit"}),
            new EffectRequest("gladiator_roar",new[]{"vfx_screamer_roar","vfx_eikthyr_stomp"}),
            new EffectRequest("berserker_stomp",new[]{"vfx_seeker_brute_stomp","vfx_golem_hit_stone"}),
            new EffectRequest("rogue_venom",new[]{"vfx_burl_hit","vfx_HitSparks"}),
            new EffectRequest("vfx_BloodHit",new[]{"vfx_BloodHit"}),
            new EffectRequest("rogue_slash",new[]{"vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("rogue_vanish",new[]{"vfx_aoe_poison","vfx_blob_destruction","vfx_blob_attack","vfx_smoke"}),
            new EffectRequest("rogue_shadowwind",new[]{"vfx_edge_wind_streaks","bow_projectile_needle"},true),
            new EffectRequest("arrow_iron",new[]{"arrow_iron","bow_projectile_iron"},true),
            new EffectRequest("hunter_javelin",new[]{"bronzespear_projectile"},true),
            new EffectRequest("vfx_spear_trail",new[]{"vfx_spear_trail","bow_projectile_needle"},true),
            new EffectRequest("vfx_bush_leaf_puff",new[]{"vfx_bush_leaf_puff"}),
            new EffectRequest("hunter_prowl",new[]{"vfx_edge_wind_streaks","bow_projectile_needle"},true),
            new EffectRequest("vfx_eikthyr_forwardshockwave",new[]{"vfx_eikthyr_forwardshockwave"}),
            new EffectRequest("paladin_consecration",new[]{"vfx_player_resurrect","vfx_aoe_burn"}),
            new EffectRequest("paladin_crusade",new[]{"vfx_HitSparks"}),
            new EffectRequest("staff_fireball_projectile",new[]{"staff_fireball_projectile"},true),
            new EffectRequest("vfx_aoe_burn",new[]{"vfx_aoe_burn"}),
            new EffectRequest("vfx_bubble_shield",new[]{"vfx_bubble_shield"}),
            new EffectRequest("vfx_spawn",new[]{"vfx_spawn"}),
            new EffectRequest("vfx_golem_hit_stone",new[]{"vfx_golem_hit_stone"}),
            new EffectRequest("vfx_sledge_hit",new[]{"vfx_sledge_hit"}),
            new EffectRequest("warrior_ironwall",new[]{"vfx_ShieldBraker","vfx_obstacle_destroyed_stone"}),
            new EffectRequest("warrior_swordtrail",new[]{"vfx_swords_trail"}),
            new EffectRequest("vfx_footprint_dust",new[]{"vfx_footprint_dust"}),
            new EffectRequest("vfx_edge_wind_streaks",new[]{"vfx_edge_wind_streaks"}),
            new EffectRequest("base_dust",new[]{"vfx_club_hit","vfx_ClubHit"}),
            new EffectRequest("base_swordtrail",new[]{"vfx_swords_trail","vfx_sword_hit","vfx_SwordHit"}),
            new EffectRequest("base_ironbarrier",new[]{"vfx_ShieldBraker","vfx_perfectblock","vfx_blocked","vfx_StaffShield"}),
            new EffectRequest("base_rundust",new[]{"vfx_Run","vfx_run","vfx_club_hit"}),
            new EffectRequest("base_fireprojectile",new[]{"staff_fireball_projectile"},true),
            new EffectRequest("base_fireblast",new[]{"vfx_aoe_burn","vfx_fire_wurt","vfx_fireball_hit"}),
            new EffectRequest("base_magicbubble",new[]{"vfx_bubble_shield","vfx_greydwarf_shaman_heal","vfx_StaffShield","vfx_StaffShield_Initial"}),
            new EffectRequest("base_spawnflash",new[]{"vfx_spawn","vfx_spawn_large","vfx_GodExplosion"}),
            new EffectRequest("base_arrow",new[]{"arrow_wood","arrow_iron","arrow_projectile"},true),
            new EffectRequest("base_spear",new[]{"spear_bronze","spear_projectile"},true),
            new EffectRequest("base_camouflage",new[]{"vfx_smoke","vfx_Sneak"}),
            new EffectRequest("base_speedtrail",new[]{"vfx_Run","vfx_run","vfx_HitSparks"}),
            new EffectRequest("base_poisonhit",new[]{"vfx_Poison","vfx_blob_attack"}),
            new EffectRequest("base_backstab",new[]{"vfx_Backstab","vfx_sword_hit","vfx_HitSparks"}),
            new EffectRequest("base_poisoncloud",new[]{"vfx_aoe_poison","vfx_blob_attack","vfx_smoke"}),
            new EffectRequest("base_windtrail",new[]{"vfx_Run","vfx_run","vfx_smoke"}),
            new EffectRequest("base_eikthyr",new[]{"vfx_eikthyr_forwardshockwave","fx_eikthyr_forwardshockwave"}),
            new EffectRequest("base_divineslam",new[]{"vfx_sledge_hit","vfx_SledgeHit","vfx_GodExplosion"}),
            new EffectRequest("base_holyaura",new[]{"vfx_player_heal"}),
            new EffectRequest("base_holycharge",new[]{"vfx_Potion_stamina","vfx_Run","vfx_HitSparks"}),
            new EffectRequest("channel",new[]{"vfx_StaffShield","vfx_StaffShield_Initial","vfx_GaldrTable"},false,new[]{"vfx","staff","shield"},new[]{"vfx","galdr"}),
            new EffectRequest("fire_impact",new[]{"vfx_aoe_burn","vfx_aoe_burning","vfx_fireball_hit","vfx_FireballHit"},false,new[]{"vfx","aoe","burn"},new[]{"vfx","fireball","hit"}),
            new EffectRequest("fire_trail",new[]{"vfx_SwordHit","vfx_sword_hit","vfx_HitSparks"},false,new[]{"vfx","sword","hit"},new[]{"vfx","fire","trail"}),
            new EffectRequest("lightning_burst",new[]{"vfx_eikthyr_forwardshockwave","fx_eikthyr_forwardshockwave","vfx_eikthyr_stomp","vfx_HitSparks"},false,new[]{"eikthyr","shock"},new[]{"eikthyr","stomp"},new[]{"eikthyr","light"}),
            new EffectRequest("root_burst",new[]{"vfx_gdking_rootspawn","vfx_gdking_stomp","vfx_TheElderDeath","vfx_HitSparks"},false,new[]{"gdking","root"},new[]{"elder","root"}),
            new EffectRequest("poison_cloud",new[]{"vfx_blob_attack","vfx_BonemassDeath","vfx_bonemass_throw_projectile","vfx_HitSparks"},false,new[]{"bonemass","miasma"},new[]{"blob","attack"},new[]{"poison","cloud"}),
            new EffectRequest("ward",new[]{"vfx_StaffShield","vfx_StaffShield_Initial","vfx_GodExplosion"},false,new[]{"vfx","staff","shield"},new[]{"vfx","god","explosion"}),
            new EffectRequest("smoke",new[]{"vfx_smoke","vfx_blob_attack","vfx_BonemassDeath","vfx_HitSparks"},false,new[]{"vfx","smoke"},new[]{"blob","attack"}),
            new EffectRequest("staff_projectile",new[]{"staff_fireball_projectile"},true,new[]{"staff","fireball","projectile"})
        };

        public VanillaAssetCache(ManualLogSource log)
        {
            _log=log;
        }

        public void Initialize()
        {
            // Calling Initialize again on the same instance is allowed and simply re-runs the
            // cache build. A second, distinct instance throws until the first one is disposed.
            if(_instance!=null && !ReferenceEquals(_instance,this))
                throw new InvalidOperationException("Only one vanilla asset cache may be active.");
            _instance=this;
            if (!_subscribed)
            {
                // Several triggers can lead to a rebuild: Jotunn's event, a new ZNetScene or
                // ObjectDB waking, and the direct call below. CacheAfterInitialization skips work
                // when nothing changed, so the extra calls are cheap.
                PrefabManager.OnVanillaPrefabsAvailable+=CacheAfterInitialization;
                _subscribed=true;
                PatchPostfix(typeof(ZNetScene), "Awake", nameof(AfterZNetSceneAwake));
                PatchPostfix(typeof(ZNetView), "Awake", nameof(AfterNetworkViewAwake));
                PatchPostfix(typeof(ObjectDB), "Awake", nameof(AfterObjectDbAwake));
                // The Player.Update postfix re-applies held triggers, crouch and run every frame
                // for the players that have one pending.
                PatchPostfix(typeof(Player), "Update", nameof(AfterPlayerUpdate));
            }
            // Builds the tables right away in case the scene and database are already awake when
            // Initialize runs.
            CacheAfterInitialization();
        }

        private void PatchPostfix(Type type, string methodName, string patchName)
        {
            // Fails loudly with MissingMethodException if the game method cannot be found, instead
            // of silently leaving that hook out.
            MethodInfo method=AccessTools.Method(type,methodName) ?? throw new MissingMethodException(type.FullName,methodName);
            _harmony.Patch(method,postfix:new HarmonyMethod(typeof(VanillaAssetCache),patchName));
        }

        private static void AfterZNetSceneAwake() => _instance?.CacheAfterInitialization();
        /// <summary>
        /// Runs after every ZNetView wakes. On clients that do not own a view whose ZDO was flagged
        /// by TryCreateEffect, it adds SkillVfxNetworkStartup. The owner starts its copy itself
        /// through SkillVfxStartup.Play.
        /// </summary>
        private static void AfterNetworkViewAwake(ZNetView __instance)
        {
            if(__instance!=null && __instance.IsValid() && __instance.GetZDO().GetBool("HESS_VisualEffect",false) && !__instance.IsOwner())
                __instance.gameObject.AddComponent<SkillVfxNetworkStartup>();
        }
        private static void AfterObjectDbAwake() => _instance?.CacheAfterInitialization();
        /// <summary>
        /// Harmony fills __instance with the player that just updated. Each Reassert method returns
        /// early when that player has nothing pending.
        /// </summary>
        private static void AfterPlayerUpdate(Player __instance)
        {
            _instance?.ReassertLocalTrigger(__instance);
            _instance?.ReassertCrouch(__instance);
            _instance?.ReassertRun(__instance);
        }

        private void CacheAfterInitialization()
        {
            ObjectDB db=ObjectDB.instance; ZNetScene scene=ZNetScene.instance;
            // Nothing can be resolved until ZNetScene has run Awake, so earlier hooks do nothing
            // and a later hook performs the build.
            if(scene==null || !scene.didAwake) return;
            int sceneId=scene.GetInstanceID();
            // An ObjectDB that is missing or not yet awake counts as id 0. Effects are still
            // cached, but animations are skipped. Once the database wakes, its id no longer
            // matches and the next call rebuilds with animations included.
            int objectDbId=db!=null && db.didAwake ? db.GetInstanceID() : 0;
            // Skips the rebuild only when both instances match the last build and that build
            // produced something. For example, a rebuild with no animations and no effects leaves
            // Ready false, so the next hook retries.
            if(sceneId==_lastSceneId && objectDbId==_lastObjectDbId && Ready) return;
            _lastSceneId=sceneId; _lastObjectDbId=objectDbId;
            // Templates must be destroyed before Effects.Clear drops the only references to them.
            ReleaseTemplates();
            Animations.Clear(); Effects.Clear(); cachedVFX.Clear();
            if(objectDbId!=0)
            {
                // The bool chooses the secondary attack, so PolearmSpin takes the atgeir's
                // secondary animation and BowFire the bow's primary. Within each call, the first
                // listed weapon that exists and has an animation name wins.
                CacheAnimation(Animation.PolearmSpin,true,"AtgeirBlackmetal","AtgeirBronze","AtgeirIron","HimminAfl");
                CacheAnimation(Animation.SpearThrow,true,"SpearFlint","SpearBronze","SpearElderbark","SpearWolfFang");
                CacheAnimation(Animation.BowFire,false,"Bow","BowFineWood","BowHuntsman","BowDraugrFang");
                CacheAnimation(Animation.StaffCast,false,"StaffFireball","StaffIceShards","StaffShield","StaffSkeleton");
                CacheAnimation(Animation.HammerSlam,false,"SledgeIron","SledgeDemolisher","SledgeStagbreaker");
                CacheAnimation(Animation.ShieldCast,false,"StaffShield");
                CacheAnimation(Animation.DaggerStab,false,"KnifeBlackMetal","KnifeSilver","KnifeFlint");
                CacheAnimation(Animation.DaggerLeap,true,"KnifeBlackMetal","KnifeSilver","KnifeFlint");
                CacheAnimation(Animation.MaceSmash,false,"MaceIron","MaceSilver","MaceBronze");
                CacheAnimation(Animation.Greatsword,false,"THSwordKrom","SwordIron","SwordBlackmetal");
                // These two profiles are not read from any weapon, so they are set to fixed
                // trigger names.
                Animations[Animation.Guardian]="gpower";
                Animations[Animation.Dodge]="dodge";
                CacheAnimation(Animation.Melee,true,"SwordIron","SwordBlackmetal","KnifeBlackMetal","MaceIron");
            }
            // The names are fetched once per rebuild and reused for every token fallback search.
            List<string> registeredNames=scene.GetPrefabNames();
            foreach(EffectRequest request in Requests)
            {
                // Every exact name is looked up and stored, so a request logs an error for each
                // absent alternative even when another alternative resolves. For example,
                // base_eikthyr logs fx_eikthyr_forwardshockwave as missing if only the vfx_
                // spelling is registered.
                foreach(string exactName in request.ExactNames)
                {
                    GameObject exactPrefab=scene.GetPrefab(exactName);
                    if(exactPrefab==null)
                        _log.LogError($"ZNetScene missing VFX prefab '{exactName}' for '{request.Key}' (scene={sceneId}).");
                    else
                        cachedVFX[exactName]=exactPrefab;
                }
                // Token fallbacks run only when no exact name passes ValidPrefab.
                GameObject prefab=FirstValidPrefab(scene,request.ExactNames,request.AllowProjectile);
                if(prefab==null)
                    foreach(string[] tokens in request.TokenFallbacks)
                    {
                        // Find returns only the first registered name containing all tokens, in
                        // the scene's list order. If that one prefab fails ValidPrefab, the next
                        // token set is tried rather than further matches of the same set.
                        string id=registeredNames.Find(delegate(string name)
                        {
                            return ContainsAll(name,tokens);
                        });
                        if(id!=null && (prefab=ValidPrefab(scene,id,request.AllowProjectile))!=null) break;
                    }
                // A key with no usable prefab is simply absent from Effects, so TryCreateEffect
                // logs an error and returns false for it.
                if(prefab==null) { _log.LogError("Post-init vanilla VFX '"+request.Key+"' was not found; that layer will be skipped."); continue; }
                Effects[request.Key]=new CachedEffect(prefab);
                _log.LogDebug($"Post-init cached vanilla VFX '{request.Key}' from '{prefab.name}' (networked={Effects[request.Key].Networked}).");
            }
            // Builds templates up front for every effect that TryCreateEffect might spawn as a
            // local copy: networked prefabs and prefabs with a root Projectile or Aoe. Other
            // prefabs get a template lazily if they are ever spawned attached.
            foreach(CachedEffect cached in Effects.Values)
                if(cached.Networked || cached.Prefab.GetComponent<Projectile>()!=null || cached.Prefab.GetComponent<Aoe>()!=null)
                    AttachedTemplate(cached);
            // Ready needs at least one animation or one effect. It gates PlayAnimation and
            // TryCreateEffect.
            Ready=Animations.Count>0 || Effects.Count>0;
            _log.LogInfo($"Post-init skill presentation cache ready: {Animations.Count} animations, {Effects.Count} VFX prefabs.");
        }

        /// <summary>
        /// Stores the first non-blank attack animation name found among itemNames and stops. A
        /// missing item, a missing ItemDrop or a blank name moves on to the next item. If none
        /// qualifies, the key stays absent after the earlier clear, and PlayAnimation returns false
        /// for it.
        /// </summary>
        private void CacheAnimation(Animation key,bool secondary,params string[] itemNames)
        {
            foreach(string itemName in itemNames)
            {
                GameObject item=ObjectDB.instance.GetItemPrefab(itemName);
                ItemDrop drop=item!=null?item.GetComponent<ItemDrop>():null;
                Attack attack=drop!=null?(secondary?drop.m_itemData.m_shared.m_secondaryAttack:drop.m_itemData.m_shared.m_attack):null;
                if(attack!=null && !String.IsNullOrWhiteSpace(attack.m_attackAnimation))
                {
                    Animations[key]=attack.m_attackAnimation;
                    _log.LogDebug($"Cached animation '{key}' as '{attack.m_attackAnimation}' from '{itemName}'.");
                    return;
                }
            }
            _log.LogWarning($"No installed weapon supplied the '{key}' animation profile.");
        }

        /// <summary>
        /// Case-insensitive substring test. For example, vfx_StaffShield contains vfx, staff and
        /// shield, so it matches the channel fallback {"vfx","staff","shield"}. An empty token
        /// array would match any name.
        /// </summary>
        private static bool ContainsAll(string value,string[] tokens)
        {
            foreach(string token in tokens)
                if(value.IndexOf(token,StringComparison.OrdinalIgnoreCase)<0) return false;
            return true;
        }
        /// <summary>
        /// Returns the first name in array order that passes ValidPrefab, which makes earlier names
        /// the preferred choice.
        /// </summary>
        private static GameObject FirstValidPrefab(ZNetScene scene,string[] names,bool allowProjectile)
        {
            foreach(string name in names)
            {
                GameObject prefab=ValidPrefab(scene,name,allowProjectile);
                if(prefab!=null) return prefab;
            }
            return null;
        }
        /// <summary>
        /// Rejects prefabs whose root has Character, BaseAI or ItemDrop, so creatures and items are
        /// never spawned as effects. A root Projectile is rejected unless the request allows it.
        /// Only root components are checked here, not children.
        /// </summary>
        private static GameObject ValidPrefab(ZNetScene scene,string name,bool allowProjectile)
        {
            GameObject prefab=cachedVFX.TryGetValue(name,out GameObject cachedPrefab)?cachedPrefab:scene.GetPrefab(name);
            if(prefab==null || prefab.GetComponent<Character>()!=null || prefab.GetComponent<BaseAI>()!=null || prefab.GetComponent<ItemDrop>()!=null)
                return null;
            if(!allowProjectile && prefab.GetComponent<Projectile>()!=null)
                return null;
            return prefab;
        }

        public bool PlayAnimation(Player player,Animation profile)
        {
            // Looks up the trigger name cached for the profile and delegates to PlayTrigger. It
            // returns false before the cache is ready or when no weapon supplied that profile.
            string trigger; if(!Ready || player==null || !Animations.TryGetValue(profile,out trigger)) return false; return PlayTrigger(player,trigger);
        }
        public bool PlayTrigger(Player player,string trigger)
        {
            // Accepts only a non-blank trigger of at most 64 characters made of letters, digits
            // and underscores.
            if(player==null || String.IsNullOrWhiteSpace(trigger) || trigger.Length>64) return false;
            foreach(char value in trigger) if(!Char.IsLetterOrDigit(value) && value!='_') return false;
            // TryAnimator also fills _triggerNames for the player, which is why that set can be
            // indexed directly after it succeeds. Names that are not a Trigger parameter of the
            // controller are refused.
            Animator animator; if(!TryAnimator(player,out animator) || !_triggerNames[player].Contains(trigger)) return false;
            ZSyncAnimation zanim=player.GetZAnim(); if(zanim==null) return false;
            // ZSyncAnimation sends the trigger to other clients as well as the local animator.
            zanim.SetTrigger(trigger);
            if(player==Player.m_localPlayer)
            {
                // For the local player only, the trigger is also remembered for one re-application
                // after the next Player.Update. A second call before then overwrites the pending
                // trigger instead of queuing it.
                if(!_heldTriggers.TryGetValue(player,out HeldTrigger held))
                    _heldTriggers[player]=held=new HeldTrigger();
                held.Trigger=trigger; held.RemainingPostUpdates=1;
            }
            return true;
        }
        public bool PlayRun(Player player,float duration)
        {
            // Only the local player can be driven, and only when its controller has a
            // forward_speed float.
            if(player!=Player.m_localPlayer || !TryAnimator(player,out _) || !_floatNames[player].Contains("forward_speed")) return false;
            // The deadline is absolute game time. For example, duration 1.5 at Time.time 10 runs
            // until 11.5, and a new call replaces an older deadline.
            _runPoses[player]=Time.time+duration;
            player.GetZAnim()?.SetFloat("forward_speed",4f);
            return true;
        }
        /// <summary>
        /// While the deadline is ahead and the player is alive, forward_speed is forced to 4
        /// directly on the Animator after each update. On expiry or death, the synced value is set
        /// back to 0 and the entry is dropped.
        /// </summary>
        private void ReassertRun(Player player)
        {
            if(!_runPoses.TryGetValue(player,out float until) || !TryAnimator(player,out Animator animator)) return;
            if(Time.time < until && !player.IsDead()) animator.SetFloat("forward_speed",4f);
            else { player.GetZAnim()?.SetFloat("forward_speed",0f); _runPoses.Remove(player); }
        }
        public bool PlayCrouch(Player player,float duration)
        {
            // Like PlayRun, this needs the local player and a crouching bool parameter.
            Animator animator; if(player!=Player.m_localPlayer || !TryAnimator(player,out animator) || !_boolNames[player].Contains("crouching")) return false;
            // Previous is captured only when no crouch pose is active. A repeated call extends
            // Until but keeps the original value, so the pose always restores what was there
            // before the first call.
            if(!_crouchPoses.TryGetValue(player,out CrouchPose pose)) _crouchPoses[player]=pose=new CrouchPose{Previous=animator.GetBool("crouching")};
            pose.Until=Time.time+duration; player.GetZAnim()?.SetBool("crouching",true); return true;
        }
        /// <summary>
        /// Holds crouching true on the Animator until the deadline. On expiry or death, it restores
        /// the saved value through ZSyncAnimation and drops the pose.
        /// </summary>
        private void ReassertCrouch(Player player)
        {
            if(!_crouchPoses.TryGetValue(player,out CrouchPose pose) || !TryAnimator(player,out Animator animator)) return;
            if(Time.time < pose.Until && !player.IsDead()) animator.SetBool("crouching",true);
            else { player.GetZAnim()?.SetBool("crouching",pose.Previous); _crouchPoses.Remove(player); }
        }
        /// <summary>
        /// Sets the held trigger again directly on the Animator and counts down. With
        /// RemainingPostUpdates set to 1 by PlayTrigger, this happens exactly once before the entry
        /// is removed. If no animator can be found, the entry is discarded.
        /// </summary>
        private void ReassertLocalTrigger(Player player)
        {
            if(player!=Player.m_localPlayer || !_heldTriggers.TryGetValue(player,out HeldTrigger held)) return;
            if(!TryAnimator(player,out Animator animator)) { _heldTriggers.Remove(player); return; }
            animator.SetTrigger(held.Trigger);
            if(--held.RemainingPostUpdates<=0) _heldTriggers.Remove(player);
        }
        /// <summary>
        /// Caches the player's visual Animator together with its parameter names split into
        /// trigger, float and bool sets. The comparison with null uses Unity's overload, so a
        /// destroyed cached Animator causes a fresh lookup that rebuilds the name sets.
        /// </summary>
        private bool TryAnimator(Player player,out Animator animator)
        {
            if(_animators.TryGetValue(player,out animator) && animator!=null) return true;
            Animator found=player.GetVisual()?.GetComponentInChildren<Animator>();
            if(found==null) { animator=null; return false; }
            animator=found; _animators[player]=found;
            HashSet<string> triggers=new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> floats=new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> bools=new HashSet<string>(StringComparer.Ordinal);
            foreach(AnimatorControllerParameter parameter in found.parameters)
            {
                if(parameter.type==AnimatorControllerParameterType.Trigger) triggers.Add(parameter.name);
                if(parameter.type==AnimatorControllerParameterType.Float) floats.Add(parameter.name);
                if(parameter.type==AnimatorControllerParameterType.Bool) bools.Add(parameter.name);
            }
            _triggerNames[player]=triggers; _boolNames[player]=bools; _floatNames[player]=floats;
            return true;
        }
        /// <summary>
        /// Cross-fades the player's Animator straight to a named state on the given layer, without
        /// going through ZSyncAnimation. It returns false when the state hash does not exist on
        /// that layer. The transition is clamped to between 0 and 1 before use.
        /// </summary>
        public bool CrossFadeLocalState(Player player,string stateName,int layer=0,float transition=0.08f)
        {
            if(player==null || String.IsNullOrWhiteSpace(stateName) || !TryAnimator(player,out Animator animator)) return false;
            int hash=Animator.StringToHash(stateName);
            if(!animator.HasState(layer,hash)) return false;
            animator.CrossFade(hash,Mathf.Clamp01(transition),layer);
            return true;
        }

        /// <summary>
        /// Returns a disabled copy of the prefab with networking, physics, Projectile and Aoe
        /// components removed, so it can be cloned as a purely local visual. The template is built
        /// once per CachedEffect and reused.
        /// </summary>
        private GameObject AttachedTemplate(CachedEffect cached)
        {
            if(cached.AttachedTemplate!=null) return cached.AttachedTemplate;
            if(_templateRoot==null)
            {
                _templateRoot=new GameObject("HESS_InactiveCosmeticTemplates");
                // Because the root is inactive, children instantiated under it do not become
                // active in the hierarchy. DontDestroyOnLoad keeps the root across scene loads,
                // while ReleaseTemplates and Dispose handle cleanup.
                _templateRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateRoot);
            }
            // ZNetView.m_forceDisableInit is raised only for the Instantiate call and restored in
            // finally, even if Instantiate throws, so other spawns are not affected.
            bool previousForceDisableInit=ZNetView.m_forceDisableInit; ZNetView.m_forceDisableInit=true;
            GameObject template;
            try { template=UnityEngine.Object.Instantiate(cached.Prefab,_templateRoot.transform); }
            finally { ZNetView.m_forceDisableInit=previousForceDisableInit; }
            template.SetActive(false);
            // DestroyImmediate removes the components right away, so a clone made later in the
            // same frame no longer carries them. ZSyncTransform is removed before ZNetView.
            foreach(ZSyncTransform sync in template.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(sync);
            foreach(ZNetView view in template.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(view);
            foreach(Projectile projectile in template.GetComponentsInChildren<Projectile>(true))
                UnityEngine.Object.DestroyImmediate(projectile);
            foreach(Aoe aoe in template.GetComponentsInChildren<Aoe>(true))
                UnityEngine.Object.DestroyImmediate(aoe);
            foreach(Collider collider in template.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach(Rigidbody body in template.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            // Hides the template from the hierarchy and keeps it out of saving.
            template.hideFlags=HideFlags.HideAndDontSave;
            cached.AttachedTemplate=template;
            return template;
        }

        /// <summary>
        /// Destroys every live template but leaves the Effects entries in place. Callers clear
        /// Effects afterward, since Unity's Destroy completes at the end of the frame.
        /// </summary>
        private static void ReleaseTemplates()
        {
            foreach(CachedEffect cached in Effects.Values)
                if(cached.AttachedTemplate!=null)
                    UnityEngine.Object.Destroy(cached.AttachedTemplate);
        }

        /// <summary>
        /// Spawns the cached effect for key at the given pose and reports whether it did. Attached
        /// effects and prefabs containing a Projectile or Aoe anywhere are cloned from the local
        /// template. Otherwise, a prefab with a ZNetView is spawned natively and synced. For
        /// example, a networked prefab that is not attached and has no Projectile or Aoe counts as
        /// native, and only the casting owner spawns it.
        /// </summary>
        public bool TryCreateEffect(string key,Vector3 position,Quaternion rotation,Transform parent,bool attach,bool isCastingOwner,string family,out SpawnedEffect effect)
        {
            effect=default(SpawnedEffect);
            CachedEffect cached;
            if(!Ready || !Effects.TryGetValue(key,out cached))
            {
                _log.LogError($"Cannot spawn skill VFX '{key}': post-init cache ready={Ready}, scene={ZNetScene.instance!=null}.");
                return false;
            }
            bool isMovingOrStatefulPrefab=cached.Prefab.GetComponentInChildren<Projectile>(true)!=null || cached.Prefab.GetComponentInChildren<Aoe>(true)!=null;
            bool clientLocalOnly=attach || isMovingOrStatefulPrefab;
            bool native=cached.Networked && !clientLocalOnly;
            // Non-owners skip native effects because the owner's networked instance reaches them
            // through the network. They get a false return with no instance.
            if(native && !isCastingOwner) return false;
            GameObject instance=UnityEngine.Object.Instantiate(clientLocalOnly?AttachedTemplate(cached):cached.Prefab,position,rotation);
            // Tint and attachment are applied while the clone is still inactive if it came from a
            // template. Activation happens afterward.
            SkillVfxFamilyTint.Apply(instance,family);
            if(attach && parent!=null) SkillVfxAttachment.Attach(instance,parent);
            // Makes sure the spawned copy is not hidden and unsaved like its template.
            instance.hideFlags=HideFlags.None;
            if(!instance.activeSelf)
                instance.SetActive(true);
            if(native)
            {
                ZNetView view=instance.GetComponent<ZNetView>();
                // A native spawn whose ZNetView did not come up valid cannot be synced, so the
                // object is destroyed and the call fails.
                if(view==null || !view.IsValid())
                { _log.LogError("Native VFX '"+key+"' spawned without a valid ZNetView; removing failed instance."); UnityEngine.Object.Destroy(instance); return false; }
                // The flag is what AfterNetworkViewAwake checks on other clients, and the family
                // string goes along with it in the same ZDO.
                view.GetZDO().Set("HESS_VisualEffect",true);
                view.GetZDO().Set("HESS_VisualFamily",family);
            }
            SkillVfxStartup.Play(instance);
            effect=new SpawnedEffect(instance,native);
            return true;
        }

        /// <summary>
        /// Networked effects are removed through ZNetScene only by their owner. A networked
        /// instance whose view is missing or invalid is destroyed locally. A valid view owned by
        /// someone else is left alone. Local effects are always destroyed directly.
        /// </summary>
        public void DestroyEffect(SpawnedEffect effect)
        {
            if(effect.Instance==null) return;
            if(effect.Networked)
            {
                ZNetView view=effect.Instance.GetComponent<ZNetView>();
                if(view!=null && view.IsValid() && view.IsOwner() && ZNetScene.instance!=null)
                    ZNetScene.instance.Destroy(effect.Instance);
                else if(view==null || !view.IsValid())
                    UnityEngine.Object.Destroy(effect.Instance);
                return;
            }
            UnityEngine.Object.Destroy(effect.Instance);
        }

        /// <summary>
        /// Reverses Initialize. It unsubscribes, removes every patch registered under this Harmony
        /// id, destroys templates and their root, and empties all static and per-player tables.
        /// _instance is cleared only if it still refers to this object.
        /// </summary>
        public void Dispose()
        {
            if(_subscribed)
                PrefabManager.OnVanillaPrefabsAvailable-=CacheAfterInitialization;
            _subscribed=false;
            // Dropping the patches before clearing state means no postfix can rebuild the cache or
            // re-apply a pose after this point.
            _harmony.UnpatchSelf();
            Ready=false;
            ReleaseTemplates();
            if(_templateRoot!=null) UnityEngine.Object.Destroy(_templateRoot);
            _templateRoot=null;
            Animations.Clear();
            Effects.Clear();
            cachedVFX.Clear();
            _animators.Clear(); _triggerNames.Clear(); _boolNames.Clear(); _floatNames.Clear(); _runPoses.Clear(); _crouchPoses.Clear(); _heldTriggers.Clear();
            if(ReferenceEquals(_instance,this)) _instance=null;
        }
    }
}
