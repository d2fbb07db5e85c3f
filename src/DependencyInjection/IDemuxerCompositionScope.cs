using Demuxer.Sdk.Composition.Modules;

namespace Demuxer.Sdk.Composition.DependencyInjection;

/// <summary>
/// Where modules are added to a composition.
/// </summary>
public interface IDemuxerCompositionScope
{
    /// <summary>
    /// Adds a module to the composition.
    /// </summary>
    /// <param name="module">The module whose registrations the composition adds.</param>
    /// <returns>The scope, for chaining.</returns>
    IDemuxerCompositionScope AddModule(IModule module);
}

/// <summary>
/// A composition opened by <c>AddDemuxer</c>, collecting modules until it is composed.
/// </summary>
public interface IDemuxerCompositionBuilder : IDemuxerCompositionScope
{
    /// <summary>
    /// Adds a module to the composition.
    /// </summary>
    /// <param name="module">The module whose registrations the composition adds.</param>
    /// <returns>The builder, so the chain can end in a compose.</returns>
    new IDemuxerCompositionBuilder AddModule(IModule module);
}
