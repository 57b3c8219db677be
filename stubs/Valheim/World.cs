// Stand-in for Valheim's world objects (pieces, trees, logs, rocks, pickables and their drop
// tables, Odin), hover and use, text localisation, and the screens that take the player's input
// (menu, inventory, map, console, chat, text box, message HUD).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, Furniture = 3 }
    [Serializable]
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    private long m_creator;
    public void SetCreator(long uid) => m_creator = uid;
}

/// <summary>A build tool's table of placeable pieces (the Hammer's is "_HammerPieceTable").</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>What a tree, log or rock drops: entries picked by weight, each giving a stack of its item.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; public float m_weight; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList() => UnityEngine.Random.value > m_dropChance ? new List<GameObject>() : GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        var pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float roll = UnityEngine.Random.Range(0f, pool.Sum(d => d.m_weight));
            var drop = pool.Last();
            foreach (var d in pool) { if (roll <= d.m_weight) { drop = d; break; } roll -= d.m_weight; }
            if (m_oneOfEach) pool.Remove(drop);
            int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int n = 0; n < stack; n++) result.Add(drop.m_item);
        }
        return result;
    }

    /// <summary>Spawns each dropped item in the world around a point.</summary>
    public static void Spawn(List<GameObject> drops, Vector3 position)
    {
        foreach (var item in drops) UnityEngine.Object.Instantiate(item, position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
    }
}

/// <summary>Something chopped or mined: its owner takes the hit's chop or pickaxe damage and drops its table when it breaks.</summary>
public abstract class Breakable : MonoBehaviour, IDestructible
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    protected ZNetView m_nview;
    protected abstract float Share(HitData hit);
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public abstract void Damage(HitData hit);
    protected void Apply(HitData hit)
    {
        if (!m_nview.IsOwner() || m_health <= 0f || hit.m_toolTier < m_minToolTier) return;
        m_health -= Share(hit);
        if (m_health > 0f) return;
        DropTable.Spawn(m_dropWhenDestroyed.GetDropList(), transform.position);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class TreeBase : Breakable
{
    protected override float Share(HitData hit) => hit.m_damage.m_chop;
    protected override void Awake() { base.Awake(); m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) => Apply(hit);
}

public class TreeLog : Breakable
{
    protected override float Share(HitData hit) => hit.m_damage.m_chop;
    protected override void Awake() { base.Awake(); m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) => Apply(hit);
}

public class MineRock : Breakable
{
    protected override float Share(HitData hit) => hit.m_damage.m_pickaxe;
    protected override void Awake() { base.Awake(); m_nview.Register<HitData, int>("Hit", RPC_Hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => m_nview.InvokeRPC("Hit", hit, 0);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex) => Apply(hit);
}

public class MineRock5 : Breakable
{
    protected override float Share(HitData hit) => hit.m_damage.m_pickaxe;
    protected override void Awake() { base.Awake(); m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit, 0);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit, int hitAreaIndex) => Apply(hit);
}

/// <summary>A plant picked by hand: its owner drops its item once.</summary>
public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    private ZNetView m_nview;
    private bool m_picked;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<int>("RPC_Pick", RPC_Pick); }
    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? name;
    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        m_picked = true;
        // The item drops here, and the plant is then destroyed.
        Drop(m_itemPrefab, 0, m_amount + bonus);
        // Every pick ends with the plant destroyed, whereas the game's Pickable can instead stay
        // and regrow once its respawn time has passed.
        ZNetScene.instance.Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Drop(GameObject prefab, int offset, int stack)
    {
        var drop = Instantiate(prefab, transform.position + Vector3.up * (0.2f + offset * 0.1f), Quaternion.identity).GetComponent<ItemDrop>();
        if (drop != null) drop.m_itemData.m_stack = stack;
    }
}

public class Odin : MonoBehaviour { }

/// <summary>Game text: $tokens are looked up, $KEY_ names give the key bound to that action.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>
    /// Only these three tokens are known, and $KEY_Use is fixed to "E"; the game loads full
    /// language tables and looks up the key actually bound to each action.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["inventory_pickup"] = "Pick up", ["msg_missingrequirement"] = "Missing requirements"
    };
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
    }
}

/// <summary>Messages shown to the player; with no screen they are written to standard output.</summary>
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; set; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine("[message] " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
}

public class Menu
{
    public static Menu instance { get; } = new Menu();
    private bool m_visible;
    public static bool IsVisible() => instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class InventoryGui
{
    public static InventoryGui instance { get; } = new InventoryGui();
    private bool m_visible;
    public static bool IsVisible() => instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class Minimap
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance { get; } = new Minimap();
    private MapMode m_mode = MapMode.Small;
    public static bool IsOpen() => instance.m_mode == MapMode.Large;
    public void SetMapMode(MapMode mode) => m_mode = mode;
}

public abstract class Terminal
{
    /// <summary>
    /// Neither Console nor Chat sets this flag, so HasFocus gives false for both, while the game's
    /// terminals report focus while their input field is being typed in.
    /// </summary>
    protected bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Console : Terminal
{
    public static Console instance { get; } = new Console();
    /// <summary>
    /// This reads the focus flag, which nothing sets, so it gives false even when the console would
    /// be open; the game reports true while the console window is shown.
    /// </summary>
    public static bool IsVisible() => instance.m_focused;
}

public class Chat : Terminal
{
    public static Chat instance { get; set; } = new Chat();
}

public class TextInput
{
    public static TextInput instance { get; } = new TextInput();
    private bool m_visible;
    public static bool IsVisible() => instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}
