namespace Demuxer.Sdk.Composition.Settings;

/// <summary>
/// The sections of the application settings this product reads.
/// </summary>
public interface ISettingDefinitions
{
    /// <summary>
    /// Every section declared and not excluded.
    /// </summary>
    IReadOnlyCollection<string> Sections { get; }
}

/// <summary>
/// Gathers what every <c>AddAppSettings</c> call on one host declares and excludes.
/// </summary>
public sealed class SettingDefinitions : ISettingDefinitions
{
    // Compared ignoring case, as configuration keys are.
    private readonly List<string> _declared = [];
    private readonly HashSet<string> _excluded = new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    /// <remarks>
    /// An exclusion holds whichever call made it, before or after the declaration.
    /// </remarks>
    public IReadOnlyCollection<string> Sections =>
        [.. _declared.Distinct(StringComparer.OrdinalIgnoreCase).Where(section => !_excluded.Contains(section))];

    /// <summary>
    /// Adds sections to those declared.
    /// </summary>
    internal void Declare(IEnumerable<string> sections) => _declared.AddRange(sections);

    /// <summary>
    /// Keeps sections out of <see cref="Sections"/>, whoever declares them.
    /// </summary>
    internal void Exclude(IEnumerable<string> sections) => _excluded.UnionWith(sections);
}
