using Demuxer.Sdk.Composition.Modules;

namespace Demuxer.Sdk.Composition.DependencyInjection;

/// <summary>
/// Chainable steps on a <see cref="ModuleComposition"/>.
/// </summary>
public static class ModuleCompositionExtensions
{
    /// <summary>
    /// Lets a composition choose its provider from the settings, and hands it back for chaining.
    /// </summary>
    /// <typeparam name="TComposition">The composition to set.</typeparam>
    /// <param name="composition">The composition this method sets and returns.</param>
    /// <returns><paramref name="composition"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="composition"/> is <see langword="null"/>.</exception>
    public static TComposition ChoosingTheProviderFromSettings<TComposition>(this TComposition composition)
        where TComposition : ModuleComposition
    {
        ArgumentNullException.ThrowIfNull(composition);

        composition.ChooseTheProviderFromSettings();
        // Returned as the caller's own composition type, so a chain keeps any derived type's
        // members after this step.
        return composition;
    }
}
