/*
 * Tests AddAppSettings in two ways. First, that a section declared with a settings class is bound
 * into that class before any Configure step runs. Second, that ISettingDefinitions lists the
 * declared sections in declaration order, gathered across calls, minus any exclusion from any
 * call, with case ignored.
 */
using Demuxer.Sdk.Composition.DependencyInjection;
using Demuxer.Sdk.Composition.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Demuxer.Sdk.Composition.Tests;

public sealed class AppSettingsTests
{
    [Fact]
    public void DeclaresSectionsAndBindsASettingsClassThatConfigureStillChanges()
    {
        IConfiguration settings = new ConfigurationBuilder()
            .AddInMemoryCollection([new("Storage:Address", "http://localhost:6379"), new("Storage:Retries", "3")])
            .Build();
        ServiceCollection services = new();
        services.AddSingleton(settings);

        services.AddAppSettings(app => app.Declare<StorageSettings>("Storage").Declare("Cache").Declare("Logging").Exclude("cache"));
        // Runs after the section is bound, so the bound Retries of 3 becomes 4; binding after this
        // step would put back 3.
        services.Configure<StorageSettings>(storage => storage.Retries++);

        using ServiceProvider provider = services.BuildServiceProvider();
        StorageSettings storage = provider.GetRequiredService<IOptions<StorageSettings>>().Value;
        Assert.Equal(("http://localhost:6379", 4), (storage.Address, storage.Retries));
        // "cache" removes "Cache" because exclusions ignore case, and Storage and Logging keep the
        // order they were declared in.
        Assert.Equal(["Storage", "Logging"], provider.GetRequiredService<ISettingDefinitions>().Sections);
    }

    [Fact]
    public void ExcludesASectionAnotherCallDeclares()
    {
        ServiceCollection services = new();

        services.AddAppSettings();
        using (ServiceProvider alone = services.BuildServiceProvider())
        {
            // A call with no sections still registers ISettingDefinitions, which then lists none.
            Assert.Empty(alone.GetRequiredService<ISettingDefinitions>().Sections);
        }

        services.AddAppSettings(app => app.Declare("Cache").Declare("Logging"));
        // An exclusion in a later call, spelled "CACHE", still removes "Cache" declared by the
        // call before it.
        services.AddAppSettings(app => app.Exclude("CACHE"));

        using ServiceProvider provider = services.BuildServiceProvider();
        Assert.Equal(["Logging"], provider.GetRequiredService<ISettingDefinitions>().Sections);
        // Both registrations are expected to resolve to one instance, which is what lets separate
        // calls add to the same lists.
        Assert.Same(provider.GetRequiredService<SettingDefinitions>(), provider.GetRequiredService<ISettingDefinitions>());
    }

    private sealed class StorageSettings
    {
        public string? Address { get; set; }

        public int Retries { get; set; }
    }
}
