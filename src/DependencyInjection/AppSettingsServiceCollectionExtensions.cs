using Demuxer.Sdk.Composition.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Demuxer.Sdk.Composition.DependencyInjection;

/// <summary>
/// Declares the sections of the application settings this product reads.
/// </summary>
public static class AppSettingsServiceCollectionExtensions
{
    /// <summary>
    /// Makes sure <paramref name="services"/> holds the setting definitions, registered once as
    /// <see cref="SettingDefinitions"/> and as <see cref="ISettingDefinitions"/>.
    /// </summary>
    /// <param name="services">The backend host receiving the declaration.</param>
    /// <returns><paramref name="services"/>, for chaining.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is <see langword="null"/>.</exception>
    public static IServiceCollection AddAppSettings(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Runs even with nothing to declare, so ISettingDefinitions resolves in any host that
        // calls this.
        DeclaredIn(services);

        return services;
    }

    /// <summary>
    /// Declares and excludes what <paramref name="configure"/> names in the
    /// <see cref="SettingDefinitions"/> of <paramref name="services"/>, and registers for each section
    /// it names an options factory that reads that section.
    /// </summary>
    /// <param name="services">The backend host receiving the declaration.</param>
    /// <param name="configure">The configuration composition to declare.</param>
    /// <returns><paramref name="services"/>, for chaining.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="services"/> or <paramref name="configure"/> is <see langword="null"/>.
    /// </exception>
    public static IServiceCollection AddAppSettings(
        this IServiceCollection services,
        Action<AppSettingsComposition> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        AppSettingsComposition composition = new();
        // configure runs before anything is registered, so if it throws the services are left
        // untouched.
        configure(composition);

        SettingDefinitions declared = DeclaredIn(services);
        declared.Declare(composition.Declared);
        declared.Exclude(composition.Excluded);

        foreach ((Type options, string section) in composition.Sections)
        {
            // One factory per settings class, each bound to the section the composition named for
            // it.
            Type factory = typeof(IOptionsFactory<>).MakeGenericType(options);

            // TryAdd leaves a factory already registered for the same settings class in place.
            services.TryAdd(ServiceDescriptor.Transient(
                factory,
                provider => ActivatorUtilities.CreateInstance(
                    provider,
                    typeof(DeclaredSectionOptionsFactory<>).MakeGenericType(options),
                    section)));
        }

        return services;
    }

    /// <summary>
    /// The <see cref="SettingDefinitions"/> an <see cref="IServiceCollection"/> already declares, or a
    /// fresh one, declared as both its concrete and its interface type.
    /// </summary>
    internal static SettingDefinitions DeclaredIn(IServiceCollection services)
    {
        // Only the first SettingDefinitions registration is looked at, and only one holding an
        // instance is reused.
        if (services.FirstOrDefault(registered => registered.ServiceType == typeof(SettingDefinitions))
            is { ImplementationInstance: SettingDefinitions declared })
        {
            return declared;
        }

        SettingDefinitions definitions = new();
        // The one object goes under both types, so declarations made through either are seen by
        // both.
        services.AddSingleton(definitions);
        services.AddSingleton<ISettingDefinitions>(definitions);
        return definitions;
    }
}
