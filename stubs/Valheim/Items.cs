// Stand-in for Valheim's items: ItemDrop and its item data, the inventory, weapon attacks,
// projectiles, area effects and the item database (ObjectDB).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    protected virtual void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }


    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19,
            Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public string m_ammoType = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_armor;
            public float m_blockPower;
            public int m_toolTier;
            public DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft ||
            m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
        public DamageTypes GetDamage() => m_shared.m_damages.Clone();
        public override string ToString() => $"{m_shared.m_name} x{m_stack}{(m_equipped ? " (equipped)" : "")}";
    }
}

/// <summary>A list of item stacks.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);

    /// <summary>Adds a stack, topping up stacks of the same item first.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // This list has no grid or slot limit, so adding never fails and true is returned every
        // time, whereas the game's Inventory has a fixed width and height and returns false when
        // an item does not fit.
        int left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved; left -= moved;
            if (left == 0) return true;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            copy.m_equipped = false;
            left -= copy.m_stack;
            m_inventory.Add(copy);
        }
        return true;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        AddItem(data);
        return GetItem(data.m_shared.m_name);
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) { m_inventory.Remove(item); item.m_equipped = false; }
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) return;
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }
    /// <summary>The first ammo stack of the given ammo type (and prefab, when named).</summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.FirstOrDefault(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) &&
            i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || i.m_dropPrefab?.name == matchPrefabName));
}

/// <summary>A weapon's attack: its animation, cost and reach; Strike hits what stands in front.</summary>
[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackRange = 2.5f;
    public float m_attackAngle = 90f;
    public float m_duration = 0.6f;

    /// <summary>The eitr one swing of this weapon costs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    /// <summary>One strike of the weapon: the target, or else every destructible in reach in front of the attacker.</summary>
    public void Strike(Humanoid attacker, ItemDrop.ItemData weapon, Character target)
    {
        var targets = new List<IDestructible>();
        if (target != null) targets.Add(target);
        else
            foreach (var collider in Physics.OverlapSphere(attacker.GetCenterPoint(), m_attackRange))
            {
                var d = collider.GetComponentInParent<IDestructible>();
                if (d == null || ReferenceEquals(d, attacker) || targets.Contains(d)) continue;
                Vector3 to = collider.ClosestPoint(attacker.GetCenterPoint()) - attacker.transform.position; to.y = 0f;
                if (to.sqrMagnitude > 1e-4f && Vector3.Angle(attacker.transform.forward, to) > m_attackAngle / 2f) continue;
                if (d is Character c && !BaseAI.IsEnemy(attacker, c)) continue;
                targets.Add(d);
            }
        foreach (var d in targets) d.Damage(MakeHit(attacker, weapon, (Component)d));
    }

    /// <summary>A weapon's hit on a target; chopping a tree trains woodcutting and breaking a rock the pickaxe.</summary>
    public static HitData MakeHit(Character attacker, ItemDrop.ItemData weapon, Component target)
    {
        var point = target.transform.position;
        var damage = weapon.GetDamage();
        var skill = (target is TreeBase || target is TreeLog) && damage.m_chop > 0f ? Skills.SkillType.WoodCutting : (target is MineRock || target is MineRock5) && damage.m_pickaxe > 0f ? Skills.SkillType.Pickaxes : weapon.m_shared.m_skillType;
        var hit = new HitData { m_damage = damage, m_skill = skill, m_toolTier = weapon.m_shared.m_toolTier, m_point = point, m_ranged = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow };
        hit.m_dir = (point - attacker.transform.position).normalized;
        hit.SetAttacker(attacker);
        return hit;
    }
}

/// <summary>
/// Only the damage and lifetime are kept; with no update the projectile neither flies nor is
/// removed when m_ttl runs out, unlike the game's Projectile, which moves each frame and despawns
/// after its time.
/// </summary>
public class Projectile : MonoBehaviour
{
    public DamageTypes m_damage;
    public float m_ttl = 4f;
}

/// <summary>
/// Only the damage and lifetime are kept; nothing here damages what stands inside the area or
/// removes it after m_ttl, as the game's Aoe does.
/// </summary>
public class Aoe : MonoBehaviour
{
    public DamageTypes m_damage;
    public float m_ttl = 4f;
}

/// <summary>The item database: item prefabs by name, filled by the game's start.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    public void UpdateRegisters() { m_itemByName.Clear(); foreach (var item in m_items) if (item != null) m_itemByName[item.name] = item; }
    public GameObject GetItemPrefab(string name) => m_itemByName.TryGetValue(name, out var item) ? item : null;
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public static class Utils
{
    /// <summary>The prefab name of a spawned object: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject go) => go == null ? "" : go.name.Replace("(Clone)", "");
}
