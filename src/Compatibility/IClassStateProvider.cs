/*
 * Reads class progress from another assembly through reflection, behind an interface that hands
 * callers a plain ClassState. The constructor resolves a manager, a per-player data type and an
 * altar UI type, then caches seven properties. It checks their types up front and throws if any is
 * missing or shaped differently, so later reads cast without further checks. TryRead takes the
 * static current data object and copies its values only when it belongs to the given player.
 */
using System.Reflection;

namespace AlreLio.Compatibility;

public interface IClassStateProvider
{
    bool TryRead(Player player, out ClassState state);
    bool IsClassMenuOpen { get; }
}

/// <summary>
/// Immutable snapshot. Family defaults to an empty string, and TryRead only builds one with Rank
/// between 0 and 3.
/// </summary>
public readonly struct ClassState(string @class, string branch, int rank, string family = "")
{
    public string Class { get; } = @class;
    public string Branch { get; } = branch;
    public int Rank { get; } = rank; // 3 is mythic
    public string Family { get; } = family;
}

public sealed class ReflectionClassStateProvider : IClassStateProvider
{
    private readonly PropertyInfo _current, _class, _branch, _rank, _playerId, _menu, _family;

    public ReflectionClassStateProvider(Assembly assembly)
    {
        var manager = assembly.GetType("ObviniaEpicClassSystem.Core.ClassManager", true)!;
        var data = assembly.GetType("ObviniaEpicClassSystem.Models.PlayerClassData", true)!;
        var altar = assembly.GetType("ObviniaEpicClassSystem.UI.ClassAltarUI", true)!;
        _current = Require(manager, "Current", BindingFlags.Public | BindingFlags.Static);
        _class = Require(data, "CurrentClass", BindingFlags.Public | BindingFlags.Instance);
        _branch = Require(data, "SelectedPathId", BindingFlags.Public | BindingFlags.Instance);
        // These lookups use Require's default flags, public instance.
        _rank = Require(data, "CurrentStage");
        _playerId = Require(data, "PlayerId");
        _family = Require(data, "BaseClass");
        _menu = Require(altar, "IsOpen", BindingFlags.Public | BindingFlags.Static);
        // Enum properties are only required to be enums, because TryRead reads them through
        // ToString and Convert.ToInt32 rather than by their concrete type.
        if (_current.PropertyType != data || _branch.PropertyType != typeof(string) ||
            _playerId.PropertyType != typeof(long) || !_class.PropertyType.IsEnum ||
            !_rank.PropertyType.IsEnum || !_family.PropertyType.IsEnum ||
            _menu.PropertyType != typeof(bool))
            throw new InvalidOperationException("Unsupported Class mod API shape.");
    }

    private static PropertyInfo Require(Type type, string name, BindingFlags flags = BindingFlags.Public | BindingFlags.Instance)
    {
        // A missing property throws MissingMemberException naming both the type and the property.
        return type.GetProperty(name, flags) ?? throw new MissingMemberException(type.FullName, name);
    }

    /// <summary>
    /// The unchecked cast relies on the constructor having confirmed the property is a bool.
    /// </summary>
    public bool IsClassMenuOpen => (bool)_menu.GetValue(null, null)!;

    public bool TryRead(Player player, out ClassState state)
    {
        state = default;
        var data = _current.GetValue(null, null);
        // Fails when there is no current data or it belongs to a different player ID.
        if (data == null || (long)_playerId.GetValue(data, null)! != player.GetPlayerID()) return false;
        var @class = _class.GetValue(data, null)!.ToString()!;
        var rank = Convert.ToInt32(_rank.GetValue(data, null));
        // Rejects the class named None and any stage number outside 0..3. For example, an
        // underlying value of 4 returns false.
        if (@class == "None" || rank < 0 || rank > 3) return false;
        state = new ClassState(@class, (string)_branch.GetValue(data, null)!, rank,
            _family.GetValue(data, null)!.ToString()!);
        return true;
    }
}
