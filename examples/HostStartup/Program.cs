using Demuxer.Sdk.Composition.DependencyInjection;
using Demuxer.Sdk.Composition.Development;
using Demuxer.Sdk.Composition.Modules;
using Demuxer.Sdk.Composition.Reporting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

// Does what the product's backend host does with this SDK while it starts, and prints the outcome.
HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

// Disposed right away, which writes out what was logged before anything below prints.
using (ILoggerFactory logs = LoggerFactory.Create(logging => logging.AddSimpleConsole()))
{
    builder.Configuration.AddDemuxerDevelopmentInstance(builder.Environment.EnvironmentName, logs);
}

builder.Services.AddAppSettings(settings => settings.Declare<CatalogSettings>("Catalog"));

// Catalog depends on Clock yet is added first: the composition registers Clock first anyway.
ModuleCompositionReport report = builder.Services.AddDemuxer(builder.Configuration)
    .AddModule(new CatalogModule())
    .AddModule(new ClockModule())
    .AddModule(new StorageComposition().ChoosingTheProviderFromSettings())
    .Compose();

using IHost host = builder.Build();
CatalogSettings catalog = host.Services.GetRequiredService<IOptions<CatalogSettings>>().Value;

Console.WriteLine($"Modules, dependencies first: {string.Join(", ", report.ModuleNames)}");
Console.WriteLine($"Storage provider: {host.Services.GetRequiredService<StorageProvider>().Name}");
Console.WriteLine($"Catalog settings: Address {catalog.Address}, Mirror {catalog.Mirror}, Database {catalog.Database}");
Console.WriteLine($"urls: {builder.Configuration["urls"]}");
Console.WriteLine($"Catalog:Address: {builder.Configuration["Catalog:Address"]}");
Console.WriteLine($"Database: {DevelopmentInstance.Of(builder.Configuration).Database(catalog.Database)}");

/// <summary>
/// Registers the clock the other modules read the time from.
/// </summary>
internal sealed class ClockModule : IModule
{
    public string Name => "Clock";

    public IReadOnlyCollection<string> DependsOn => [];

    public void Register(IServiceCollection services, IConfiguration configuration) =>
        services.AddSingleton(TimeProvider.System);
}

/// <summary>
/// Registers the catalog's settings check, which needs the clock registered before it.
/// </summary>
internal sealed class CatalogModule : IModule
{
    public string Name => "Catalog";

    public IReadOnlyCollection<string> DependsOn => ["Clock"];

    public void Register(IServiceCollection services, IConfiguration configuration) =>
        services.AddSingleton<IValidateOptions<CatalogSettings>>(provider => new CatalogSettingsCheck(
            provider.GetRequiredService<TimeProvider>()));
}

/// <summary>
/// Registers where the product stores its files: in memory, or on disk.
/// </summary>
internal sealed class StorageComposition : ModuleComposition
{
    public override string Name => "Storage";

    protected override IReadOnlyList<(string Name, Action<IServiceCollection, IConfiguration> Register)> Providers =>
    [
        ("Memory", (services, _) => services.AddSingleton(new StorageProvider("Memory"))),
        ("Files", (services, _) => services.AddSingleton(new StorageProvider("Files"))),
    ];
}

/// <summary>
/// The storage provider a composition registered.
/// </summary>
internal sealed record StorageProvider(string Name);

/// <summary>
/// The settings section <c>Catalog</c>.
/// </summary>
internal sealed class CatalogSettings
{
    public string Address { get; set; } = "";

    public string Mirror { get; set; } = "";

    public string Database { get; set; } = "";
}

/// <summary>
/// Refuses catalog settings that name no database, noting when it checked them.
/// </summary>
internal sealed class CatalogSettingsCheck(TimeProvider clock) : IValidateOptions<CatalogSettings>
{
    public ValidateOptionsResult Validate(string? name, CatalogSettings options) =>
        string.IsNullOrEmpty(options.Database)
            ? ValidateOptionsResult.Fail($"The catalog settings checked at {clock.GetUtcNow():O} name no database.")
            : ValidateOptionsResult.Success;
}
