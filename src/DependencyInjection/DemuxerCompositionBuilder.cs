/*
 * Collects the modules declared for one composition and hands them to ModuleComposer once,
 * synchronously or asynchronously, together with the services and configuration they register
 * into. The shared _isComposed flag enforces the call order: any number of AddModule calls, then
 * exactly one Compose or ComposeAsync, after which both adding and composing throw. The extension
 * methods reach this class from the public builder interface and refuse any other implementation
 * of it.
 */
using Demuxer.Sdk.Composition.Composing;
using Demuxer.Sdk.Composition.Modules;
using Demuxer.Sdk.Composition.Reporting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Demuxer.Sdk.Composition.DependencyInjection;

internal sealed class DemuxerCompositionBuilder : IDemuxerCompositionBuilder
{
    private readonly List<IModule> _modules = [];
    /// <summary>
    /// Set once by MarkComposed and never cleared, so one builder composes at most once.
    /// </summary>
    private bool _isComposed;

    public required IServiceCollection Services { get; init; }
    public required IConfiguration Configuration { get; init; }

    public IDemuxerCompositionBuilder AddModule(IModule module)
    {
        ArgumentNullException.ThrowIfNull(module);

        // Rejected here because a module added now would never reach ModuleComposer.
        if (_isComposed)
        {
            throw new InvalidOperationException(
                "This composition was already composed. Declare every module before composing it.");
        }

        _modules.Add(module);
        return this;
    }

    /// <summary>
    /// Routes the scope interface to the same instance, so a chain typed as the scope still adds to
    /// this builder's list.
    /// </summary>
    IDemuxerCompositionScope IDemuxerCompositionScope.AddModule(IModule module) => AddModule(module);

    public ModuleCompositionReport Compose()
    {
        // The flag is set before composing, so a composition that throws still counts as composed
        // and cannot be retried on this builder.
        MarkComposed();
        return ModuleComposer.Compose(Services, Configuration, _modules);
    }

    public Task<ModuleCompositionReport> ComposeAsync(CancellationToken cancellationToken)
    {
        // Set synchronously before the task is returned, so a second call throws even while the
        // first is still running.
        MarkComposed();
        return ModuleComposer.ComposeAsync(Services, Configuration, _modules, cancellationToken);
    }

    private void MarkComposed()
    {
        if (_isComposed)
        {
            throw new InvalidOperationException(
                "This composition was already composed. Compose it once, at the end of the chain that opened it.");
        }

        _isComposed = true;
    }
}

/// <summary>
/// Composes a composition opened by <c>AddDemuxer</c>.
/// </summary>
public static class DemuxerCompositionBuilderExtensions
{
    /// <summary>
    /// Composes a composition opened by <see cref="ServiceCollectionExtensions.AddDemuxer(IServiceCollection, IConfiguration)"/>.
    /// </summary>
    /// <param name="builder">The composition to compose, always one this product's SDK minted itself.</param>
    /// <returns>The report of the composition just run.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="builder"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="builder"/> was not opened by <c>AddDemuxer</c>, or was already composed.
    /// </exception>
    internal static ModuleCompositionReport Compose(this IDemuxerCompositionBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // Any other IDemuxerCompositionBuilder implementation throws instead of being composed.
        return builder is DemuxerCompositionBuilder own
            ? own.Compose()
            : throw new InvalidOperationException(
                $"Only a composition opened by {nameof(ServiceCollectionExtensions.AddDemuxer)} can be composed.");
    }

    /// <inheritdoc cref="Compose(IDemuxerCompositionBuilder)"/>
    internal static Task<ModuleCompositionReport> ComposeAsync(
        this IDemuxerCompositionBuilder builder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(builder);

        return builder is DemuxerCompositionBuilder own
            ? own.ComposeAsync(cancellationToken)
            : throw new InvalidOperationException(
                $"Only a composition opened by {nameof(ServiceCollectionExtensions.AddDemuxer)} can be composed.");
    }
}
