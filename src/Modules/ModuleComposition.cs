using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Demuxer.Sdk.Composition.Modules;

/// <summary>
/// A module whose registrations come from one of several named providers.
/// </summary>
/// <remarks>
/// The first provider is registered unless the composition was told to choose from the settings,
/// where the setting <c>&lt;Name&gt;:Provider</c> names it.
/// </remarks>
public abstract class ModuleComposition : IModule
{
    private bool _choosesTheProviderFromSettings;

    /// <inheritdoc />
    public abstract string Name { get; }

    /// <inheritdoc />
    public virtual IReadOnlyCollection<string> DependsOn => [];

    /// <summary>
    /// The providers to choose from, in order, each a name and what it adds to the services given
    /// the configuration; the first is the one registered when no other is chosen.
    /// </summary>
    protected abstract IReadOnlyList<(string Name, Action<IServiceCollection, IConfiguration> Register)> Providers { get; }

    /// <summary>
    /// Makes <see cref="Register"/> read the provider's name from the setting <c>&lt;Name&gt;:Provider</c>.
    /// </summary>
    internal void ChooseTheProviderFromSettings() => _choosesTheProviderFromSettings = true;

    /// <summary>
    /// Adds the registrations of the chosen provider.
    /// </summary>
    /// <param name="services">The services the registrations are added to.</param>
    /// <param name="configuration">The settings the provider is chosen from and reads.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="services"/> or <paramref name="configuration"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="InvalidOperationException">The settings name a provider this composition does not have.</exception>
    public void Register(IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        IReadOnlyList<(string Name, Action<IServiceCollection, IConfiguration> Register)> providers = Providers;
        string? chosen = _choosesTheProviderFromSettings
            ? configuration[ConfigurationPath.Combine(Name, "Provider")]
            : null;

        // An absent or empty setting keeps the first provider, as if no choice had been asked for.
        (string Name, Action<IServiceCollection, IConfiguration> Register) provider = string.IsNullOrEmpty(chosen)
            ? providers[0]
            : providers.FirstOrDefault(candidate => string.Equals(candidate.Name, chosen, StringComparison.OrdinalIgnoreCase));

        // A name that matches none yields the default tuple, whose action is null.
        if (provider.Register is null)
        {
            throw new InvalidOperationException(
                $"The module '{Name}' has no provider named '{chosen}'; its providers are: "
                + $"{string.Join(", ", providers.Select(candidate => candidate.Name))}.");
        }

        provider.Register(services, configuration);
    }
}
