namespace Demuxer.Sdk.Composition.Settings;

/// <summary>
/// The sections one <c>AddAppSettings</c> call declares and excludes, and the settings classes bound
/// to them.
/// </summary>
public sealed class AppSettingsComposition
{
    private readonly List<string> _declared = [];
    private readonly List<string> _excluded = [];
    private readonly List<(Type Options, string Section)> _sections = [];

    /// <summary>
    /// The sections declared.
    /// </summary>
    internal IReadOnlyList<string> Declared => _declared;

    /// <summary>
    /// The sections excluded.
    /// </summary>
    internal IReadOnlyList<string> Excluded => _excluded;

    /// <summary>
    /// Each settings class and the section it is bound to.
    /// </summary>
    internal IReadOnlyList<(Type Options, string Section)> Sections => _sections;

    /// <summary>
    /// Declares a section the product reads.
    /// </summary>
    /// <param name="section">The section's key.</param>
    /// <returns>This composition, for chaining.</returns>
    /// <exception cref="ArgumentException"><paramref name="section"/> is <see langword="null"/>, empty or white space.</exception>
    public AppSettingsComposition Declare(string section)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);

        _declared.Add(section);
        return this;
    }

    /// <summary>
    /// Declares a section and binds the settings class <typeparamref name="TOptions"/> to it.
    /// </summary>
    /// <typeparam name="TOptions">The settings class the section is read into.</typeparam>
    /// <inheritdoc cref="Declare(string)"/>
    public AppSettingsComposition Declare<TOptions>(string section)
        where TOptions : class
    {
        Declare(section);
        _sections.Add((typeof(TOptions), section));
        return this;
    }

    /// <summary>
    /// Keeps a section out of the declared ones, whichever call declares it.
    /// </summary>
    /// <inheritdoc cref="Declare(string)"/>
    public AppSettingsComposition Exclude(string section)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);

        _excluded.Add(section);
        return this;
    }
}
