namespace AlreLio.Compatibility
{
    /// <summary>
    /// Reads class state for a player; TryRead returns false when no state is available.
    /// </summary>
    public interface IClassStateProvider
    {
        bool TryRead(Player player, out ClassState state);
        bool IsClassMenuOpen { get; }
    }
}
