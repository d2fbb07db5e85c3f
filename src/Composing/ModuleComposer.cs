using Demuxer.Sdk.Composition.Dependencies;
using Demuxer.Sdk.Composition.Modules;
using Demuxer.Sdk.Composition.Reporting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Demuxer.Sdk.Composition.Composing;

/// <summary>
/// Adds the registrations of a set of modules, dependencies first.
/// </summary>
internal static class ModuleComposer
{
    /// <summary>
    /// Sorts the modules and has each add its registrations in that order.
    /// </summary>
    /// <returns>The report naming the modules in the order they were registered.</returns>
    public static ModuleCompositionReport Compose(
        IServiceCollection services,
        IConfiguration configuration,
        IReadOnlyCollection<IModule> modules) =>
        Compose(services, configuration, modules, CancellationToken.None);

    /// <summary>
    /// Composes as <see cref="Compose(IServiceCollection, IConfiguration, IReadOnlyCollection{IModule})"/>
    /// does, checking <paramref name="cancellationToken"/> before each module.
    /// </summary>
    /// <returns>The report, or a cancelled task once the token is cancelled.</returns>
    public static Task<ModuleCompositionReport> ComposeAsync(
        IServiceCollection services,
        IConfiguration configuration,
        IReadOnlyCollection<IModule> modules,
        CancellationToken cancellationToken)
    {
        try
        {
            return Task.FromResult(Compose(services, configuration, modules, cancellationToken));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<ModuleCompositionReport>(cancellationToken);
        }
    }

    private static ModuleCompositionReport Compose(
        IServiceCollection services,
        IConfiguration configuration,
        IReadOnlyCollection<IModule> modules,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<IModule> sorted = ModuleSorter.Sort(modules);

        foreach (IModule module in sorted)
        {
            // Checked between modules, so a cancelled composition stops before the next module
            // adds anything.
            cancellationToken.ThrowIfCancellationRequested();
            module.Register(services, configuration);
        }

        return new ModuleCompositionReport([.. sorted.Select(module => module.Name)]);
    }
}
