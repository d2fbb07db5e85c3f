using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Demuxer.Sdk.Composition.DependencyInjection;

/// <summary>
/// Opens a composition of modules on a service collection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Opens a composition that adds each module's registrations to <paramref name="services"/>.
    /// </summary>
    /// <param name="services">The services each module's registrations are added to.</param>
    /// <param name="configuration">The settings composition read from, the host's own <c>Configuration</c>.</param>
    /// <returns>The composition's first composer.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> or <paramref name="configuration"/> is <see langword="null"/>.</exception>
    internal static IDemuxerCompositionBuilder AddDemuxer(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // Nothing is added to services here; modules register only when the returned builder is
        // composed, and each call opens a composition of its own.
        return new DemuxerCompositionBuilder
        {
            Services = services,
            Configuration = configuration,
        };
    }
}
