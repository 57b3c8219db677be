/*
 * Interaction behaviour for the quest NPC. Hovering and using both refresh the sibling aura, and
 * using it shows a center message saying whether the local player meets the mythic trial
 * requirement.
 */
namespace AlreLio.Quests;

[RequireComponent(typeof(MythicAltarAura))]
public sealed class MythicNPCInteract : MonoBehaviour, Interactable, Hoverable
{
    public const string DisplayName = "The Ancient Vanguard";

    private MythicAltarAura _aura = null!;

    private void Awake()
    {
        _aura = GetComponent<MythicAltarAura>();
    }

    public string GetHoverName()
    {
        return DisplayName;
    }

    public string GetHoverText()
    {
        // Refreshing on hover lets the aura follow class changes while the player looks at the
        // NPC. This is cheap because UpdateAltarAura returns early when the family is unchanged.
        _aura.UpdateAltarAura(Player.m_localPlayer);
        return Localization.instance.Localize(
            "The Ancient Vanguard\n[<color=yellow><b>$KEY_Use</b></color>] Speak");
    }

    public float GetHoverOffset()
    {
        return 0.0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold presses and users other than the local player are refused and return false.
        if (hold || user is not Player player || player != Player.m_localPlayer) return false;
        _aura.UpdateAltarAura(player);
        player.Message(MessageHud.MessageType.Center, CanAcceptQuest(player)
            ? "The Ancient Vanguard recognizes your strength. You are worthy of a mythic trial."
            : "A Mythic class and level 90 are required (level 60 for Hunters).");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public static bool CanAcceptQuest(Player player)
    {
        if (!AlreLioPlugin.TryReadQuestPlayer(player, out var state, out var level)) return false;
        // Rank 3 is mythic. A Hunter at level 60 qualifies, while any other family at 60 fails and
        // needs 90.
        return state.Rank == 3 && level >= (state.Family == "Hunter" ? 60 : 90);
    }
}
