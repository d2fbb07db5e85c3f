using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Demuxer.Sdk.Composition.Modules;

/// <summary>
/// A part of the product that adds its own registrations to a composition.
/// </summary>
public interface IModule
{
    /// <summary>
    /// The name other modules depend on this one by.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The names of the modules whose registrations must be added before this one's.
    /// </summary>
    IReadOnlyCollection<string> DependsOn { get; }

    /// <summary>
    /// Adds this module's registrations.
    /// </summary>
    /// <param name="services">The services the registrations are added to.</param>
    /// <param name="configuration">The settings the module reads.</param>
    void Register(IServiceCollection services, IConfiguration configuration);
}
