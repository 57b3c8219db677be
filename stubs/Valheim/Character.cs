// Stand-in for Valheim's characters (Character, Humanoid, Player, BaseAI), hits (HitData) and status
// effects (SEMan, StatusEffect). Health, stamina and eitr really change; the methods that the
// plug-in patches are called where the game calls them and are kept out of line for Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible { void Damage(HitData hit); }

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public bool m_tamed;
    public float m_armor;
    public GameObject m_visual;
    public Transform m_eye;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected ZSyncAnimation m_zanim;
    protected float m_maxHealth;
    private Character m_lastAttacker;
    private float m_staggerUntil;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        if (m_maxHealth <= 0f) m_maxHealth = m_health;
        if (m_eye == null) m_eye = transform.Find("EyePos") ?? transform;
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    protected virtual void Update() { if (!IsDead()) m_seman.Update(Time.deltaTime); }
    /// <summary>On the ground a character's body does not slide: what moved it last step stops unless it is driven again.</summary>
    protected virtual void FixedUpdate() { var body = GetComponent<Rigidbody>(); if (body != null && !body.isKinematic) body.linearVelocity = Vector3.zero; }

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public GameObject GetVisual() => m_visual;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => m_health;
    public virtual float GetMaxHealth() => m_maxHealth;
    public virtual bool IsDead() => m_health <= 0f;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0.5f; }
    public float GetHeight() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.height : 1.8f; }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetHeadPoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * GetHeight();
    public Vector3 GetLookDir() => m_eye != null ? m_eye.forward : transform.forward;
    public virtual void AddNoise(float range) { }

    /// <summary>
    /// showText is ignored in this stub. The game shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        m_health = Mathf.Min(GetMaxHealth(), m_health + hp);
    }

    /// <summary>A hit: the victim's status effects see it first, then its damage less armour lowers health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Damage(HitData hit)
    {
        // Dodging, blocking and the hit's m_dodgeable and m_blockable flags play no part in a hit
        // in this stub, and no damage resistances apply. In the game, a dodge avoids the hit and a
        // raised block absorbs part of it.
        if (hit == null || IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null) m_lastAttacker = attacker;
        float stagger = hit.m_staggerMultiplier;
        foreach (var effect in m_seman.GetStatusEffects().ToList()) { effect.OnDamaged(hit, attacker); effect.ModifyStagger(stagger, ref stagger); }
        hit.m_staggerMultiplier = stagger;
        OnDamaged(hit);
        float damage = HitData.ApplyArmor(hit.GetTotalDamage(), GetBodyArmor());
        if (damage <= 0f) return;
        m_health -= damage;
        // Fire sets the victim burning, poison poisons it, frost chills it: the game's status effects of those names.
        foreach (var (amount, effect) in new[] { (hit.m_damage.m_fire, "Burning"), (hit.m_damage.m_poison, "Poison"), (hit.m_damage.m_frost, "Frost") })
            if (amount > 0f && ObjectDB.instance?.GetStatusEffect(effect.GetStableHashCode()) is StatusEffect se) m_seman.AddStatusEffect(se, true);
        if (stagger > 0f && damage >= GetMaxHealth() * 0.25f) m_staggerUntil = Time.time + 0.5f;
        if (m_health <= 0f) { m_health = 0f; OnDeath(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDamaged(HitData hit) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetBodyArmor() => m_armor;
    protected virtual void OnDeath() { if (!IsPlayer() && m_nview != null && m_nview.IsOwner()) ZNetScene.instance?.Destroy(gameObject); }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_ammoItem;
    public ItemDrop.ItemData m_unarmedWeapon;
    protected Attack m_currentAttack;
    protected float m_attackUntil;
    protected bool m_blocking;

    protected override void Awake() { base.Awake(); m_inventory = new Inventory(); }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : m_unarmedWeapon;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool InAttack() => Time.time < m_attackUntil;
    public bool IsBlocking() => m_blocking && !InAttack() && (GetCurrentWeapon() != null && GetCurrentWeapon() != m_unarmedWeapon || m_leftItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);

    /// <summary>Equips an item from the inventory: a shield goes to the left hand, ammo to the quiver, a weapon or tool to the right (two-handed items empty the left).</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        // This stub refuses helmets, chest and leg armour, capes and utility items and returns
        // false for them. The game equips each of these to its own slot.
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield) { Unequip(m_leftItem); m_leftItem = item; }
        else if (type == ItemDrop.ItemData.ItemType.Ammo) { Unequip(m_ammoItem); m_ammoItem = item; }
        else if (item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Torch)
        {
            Unequip(m_rightItem); m_rightItem = item;
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow) { Unequip(m_leftItem); m_leftItem = null; }
        }
        else return false;
        item.m_equipped = true;
        return true;
    }
    private static void Unequip(ItemDrop.ItemData item) { if (item != null) item.m_equipped = false; }

    /// <summary>The weapon swing: costs the attack's stamina and eitr, plays its animation and strikes what is in front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        float eitr = attack.GetAttackEitr(this, weapon);
        if (this is Player player)
        {
            float stamina = attack.m_attackStamina;
            m_seman.ModifyAttackStaminaUsage(attack.m_attackStamina, ref stamina);
            if (!player.HaveStamina(stamina) || !player.HaveEitr(eitr)) return false;
            player.UseStamina(stamina);
            player.UseEitr(eitr);
        }
        m_currentAttack = attack;
        m_attackUntil = Time.time + attack.m_duration;
        if (m_zanim != null && attack.m_attackAnimation.Length > 0) m_zanim.SetTrigger(attack.m_attackAnimation);
        attack.Strike(this, weapon, target);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public float m_baseHP = 25f, m_baseStamina = 50f, m_baseEitr;
    public float m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_eiterRegen = 2f, m_healthRegen = 1f;
    public float m_maxCarryWeight = 300f;
    public bool AttackTowardsPlayerLookDir;
    public readonly List<Food> m_foods = new List<Food>();
    public readonly List<KeyValuePair<string, string>> m_knownTexts = new List<KeyValuePair<string, string>>();
    private float m_stamina, m_eitr, m_lastStaminaUse = -10f, m_lastEitrUse = -10f;
    private bool m_statsReady;
    private long m_playerID;
    private string m_playerName = "Player";
    private bool m_pvp;
    private float m_dodgeUntil;
    private bool m_teleporting, m_inCutscene;
    private Vector3 m_moveDir;

    public sealed class Food { public string m_name = ""; public float m_health, m_stamina, m_eitr; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public string GetPlayerName() => m_playerName;
    public bool IsPVPEnabled() => m_pvp;
    public bool InDodge() => Time.time < m_dodgeUntil;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool CanMove() => !IsDead() && !InCutscene() && !IsTeleporting() && !IsStaggering();
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(dir);
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
    }

    /// <summary>Food: what the eaten foods add to the base health, stamina and eitr.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = m_baseEitr;
        foreach (var food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }
    public override float GetMaxHealth() { GetTotalFoodValue(out float hp, out _, out _); return hp; }
    public float GetMaxStamina() { GetTotalFoodValue(out _, out float s, out _); return s; }
    public float GetMaxEitr() { GetTotalFoodValue(out _, out _, out float e); return e; }
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public bool HaveEitr(float amount = 0f) => amount <= 0f || m_eitr >= amount;
    public void UseStamina(float v) { if (v <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_lastStaminaUse = Time.time; }
    public void UseEitr(float v) { if (v <= 0f) return; m_eitr = Mathf.Max(0f, m_eitr - v); m_lastEitrUse = Time.time; }
    public float GetMaxCarryWeight() { float limit = m_maxCarryWeight; m_seman.ModifyMaxCarryWeight(limit, ref limit); return limit; }
    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts;
    public float GetRunSpeedFactor() { float speed = 1f; m_seman.ModifySpeed(1f, ref speed, this, m_moveDir); return speed; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Each frame: the frame's input goes through SetControls, then effects tick and stamina, eitr and health regenerate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        if (!m_statsReady) { m_statsReady = true; m_health = GetMaxHealth(); m_stamina = GetMaxStamina(); m_eitr = GetMaxEitr(); }
        // Keys here are fixed and read straight from Unity's Input: Tab, W, A, S, D, the three
        // mouse buttons, Space, left Control, left Shift and left Alt. The game reads its controls
        // through its own rebindable input bindings.
        if (this == m_localPlayer && Input.GetKeyDown(KeyCode.Tab)) { if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); else InventoryGui.instance.Show(); }
        if (this == m_localPlayer && !IsDead() && TakeInput())
        {
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += transform.forward;
            if (Input.GetKey(KeyCode.S)) move -= transform.forward;
            if (Input.GetKey(KeyCode.D)) move += transform.right;
            if (Input.GetKey(KeyCode.A)) move -= transform.right;
            bool attack = Input.GetKeyDown(KeyCode.Mouse0), hold = Input.GetKey(KeyCode.Mouse0);
            bool secondary = Input.GetKeyDown(KeyCode.Mouse2), secondaryHold = Input.GetKey(KeyCode.Mouse2);
            bool block = Input.GetKeyDown(KeyCode.Mouse1), blockHold = Input.GetKey(KeyCode.Mouse1);
            SetControls(move, attack, hold, secondary, secondaryHold, block, blockHold, Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false, Input.GetKeyDown(KeyCode.LeftAlt));
        }
        else if (this == m_localPlayer) SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        base.Update();
        Regenerate(Time.deltaTime);
    }

    /// <summary>Input reaches the player only while no menu, inventory, console, chat or text box has it.</summary>
    public static bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // This stub ignores jump, crouch, run and autoRun and both hold flags, so the player never
        // jumps, sneaks or runs. The game's SetControls does all three.
        m_moveDir = movedir;
        m_blocking = blockHold;
        if (movedir.sqrMagnitude > 0f && CanMove()) transform.position += movedir.normalized * (4f * GetRunSpeedFactor() * Time.deltaTime);
        if (dodge && HaveStamina(10f)) { UseStamina(10f); m_dodgeUntil = Time.time + 0.6f; }
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    private void Regenerate(float dt)
    {
        if (IsDead()) return;
        float staminaMultiplier = 1f, eitrMultiplier = 1f, healthMultiplier = 1f;
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        m_seman.ModifyHealthRegen(ref healthMultiplier);
        if (Time.time - m_lastStaminaUse > m_staminaRegenDelay) m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * staminaMultiplier * dt);
        if (Time.time - m_lastEitrUse > m_staminaRegenDelay) m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + m_eiterRegen * eitrMultiplier * dt);
        // Health here rises a little in every frame. The game heals the player in steps a few
        // seconds apart, by amounts that depend on the eaten foods.
        m_health = Mathf.Min(GetMaxHealth(), m_health + m_healthRegen * healthMultiplier * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor() => m_armor + (m_leftItem?.m_shared.m_armor ?? 0f);

    public bool HaveRequirements(Piece piece) => piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        // qualityLevel and itemQuality are ignored, and each requirement's m_amount is removed.
        // The game takes a different amount per requirement when an item is upgraded to a higher
        // quality level.
        foreach (var r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    /// <summary>Places a piece from a build table, paying its requirements; refused without them.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (!HaveRequirements(piece)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return null; }
        ConsumeResources(piece.m_resources, 0);
        var placed = Instantiate(piece.gameObject, pos, rot);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        return placed;
    }
}

public class BaseAI : MonoBehaviour
{
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        // Two players share the Players faction, so this stub never makes them enemies. The game
        // makes two players enemies when both have player-versus-player on.
        if (a.m_faction == b.m_faction) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        return a.IsPlayer() || b.IsPlayer() || a.m_faction == Character.Faction.Boss || b.m_faction == Character.Faction.Boss;
    }
}

/// <summary>A monster's mind: it strikes the nearest enemy within its weapon's reach, one interval after it appears and then once each interval.</summary>
public class MonsterAI : BaseAI
{
    public float m_attackInterval = 2f;
    private Humanoid m_character;
    private ZNetView m_nview;
    private float m_nextAttack;

    private void Awake() { m_character = GetComponent<Humanoid>(); m_nview = GetComponent<ZNetView>(); m_nextAttack = Time.time + m_attackInterval; }
    private void Update()
    {
        // In this stub a monster never walks toward anything; it only turns to and strikes a
        // target already in reach. The game's MonsterAI hunts its targets, follows them and finds
        // a path to them.
        if (m_character == null || m_character.IsDead() || m_character.IsStaggering() || m_nview == null || !m_nview.IsOwner() || Time.time < m_nextAttack) return;
        var weapon = m_character.GetCurrentWeapon();
        if (weapon == null) return;
        float reach = weapon.m_shared.m_attack.m_attackRange;
        var target = Character.GetAllCharacters().Where(c => !c.IsDead() && IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) <= reach + c.GetRadius())
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (target == null) return;
        m_nextAttack = Time.time + m_attackInterval;
        var to = target.transform.position - transform.position; to.y = 0f;
        if (to.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(to);
        m_character.StartAttack(target, false);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999
    }
}

public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    public DamageTypes Clone() => this;
    public void Add(DamageTypes other, int multiplier = 1)
    {
        m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
        m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
        m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
    }
    public void Modify(float multiplier)
    {
        m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
        m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
    }
    /// <summary>The damage a character takes: every type but chop and pickaxe, which only harm trees and rocks.</summary>
    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    public override string ToString() => $"dmg {GetTotalDamage():0.#} chop {m_chop:0.#} pickaxe {m_pickaxe:0.#}";
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public bool m_dodgeable = true, m_blockable = true, m_ranged;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public Collider m_hitCollider;
    private Character m_attacker;
    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public HitData Clone() { var copy = (HitData)MemberwiseClone(); return copy; }
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    /// <summary>The game's armour rule: armour below half the damage is subtracted, above it the damage falls off with its square.</summary>
    public static float ApplyArmor(float dmg, float ac) => ac <= 0f ? dmg : ac < dmg / 2f ? dmg - ac : dmg * dmg / (ac * 4f);
    public override string ToString() => $"hit {m_damage} by {m_attacker?.name}";
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public float m_ttl;
    public bool m_hidden;
    protected float m_time;
    protected Character m_character;

    public int NameHash() => m_name.GetStableHashCode();
    public StatusEffect Clone() { var copy = Instantiate(this); copy.name = name; return copy; }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual bool CanAdd(Character character) => true;
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifyStagger(float baseStagger, ref float stagger) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

/// <summary>The status effects on one character: added ones are clones; they expire after their ttl.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        if (!statusEffect.CanAdd(m_character)) return null;
        var clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(StatusEffect se) => se != null && m_statusEffects.Contains(se);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }
    public void ModifyStaminaRegen(ref float v) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref v); }
    public void ModifyHealthRegen(ref float v) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref v); }
    public void ModifyEitrRegen(ref float v) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref v); }
    public void ModifySpeed(float baseSpeed, ref float speed, Character c, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, c, dir); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
    public void ModifyBlockStaminaUsage(float baseUse, ref float use) { foreach (var se in m_statusEffects) se.ModifyBlockStaminaUsage(baseUse, ref use); }
    public void ModifyAttackStaminaUsage(float baseUse, ref float use) { foreach (var se in m_statusEffects) se.ModifyAttackStaminaUsage(baseUse, ref use); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { foreach (var se in m_statusEffects) se.ModifyRaiseSkill(skill, ref value); }
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (var se in m_statusEffects) se.ModifyNoise(baseNoise, ref noise); }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (var se in m_statusEffects) se.ModifyStealth(baseStealth, ref stealth); }
}

public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This FNV-1a hash gives different numbers from the game's own GetStableHashCode,
            // which uses another algorithm. A name hashed here therefore does not match the number
            // the game stores for it.
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}
