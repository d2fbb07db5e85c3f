namespace Demuxer.Sdk.Composition.Reporting;

/// <summary>
/// What a composition composed.
/// </summary>
/// <param name="moduleNames">The modules composed, in the order their registrations were added.</param>
public sealed class ModuleCompositionReport(IReadOnlyList<string> moduleNames)
{
    /// <summary>
    /// The modules composed, in the order their registrations were added: dependencies first.
    /// </summary>
    public IReadOnlyList<string> ModuleNames { get; } = moduleNames;
}
