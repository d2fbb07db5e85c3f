/*
 * Tests AddDemuxer compositions: the order modules register in, refusals once a builder has
 * composed, async composing and cancellation, duplicate names and decorated modules, dependency
 * errors, and how a ModuleComposition picks its provider. Every module and provider in these tests
 * registers a Registration instance carrying its name. That lets Registered read back from the
 * service collection which registrations were added and in what order.
 */
using Demuxer.Sdk.Composition.Dependencies;
using Demuxer.Sdk.Composition.DependencyInjection;
using Demuxer.Sdk.Composition.Modules;
using Demuxer.Sdk.Composition.Reporting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Demuxer.Sdk.Composition.Tests;

public sealed class CompositionTests
{
    private static readonly IConfiguration NoSettings = new ConfigurationBuilder().Build();

    [Fact]
    public void ComposesModulesDependenciesFirst()
    {
        ServiceCollection services = new();
        // Api is added first although it depends on Storage, which depends on Clock.
        IDemuxerCompositionBuilder builder = services.AddDemuxer(NoSettings).AddModule(new Module("Api", "Storage"));
        ((IDemuxerCompositionScope)builder).AddModule(new Module("Storage", "Clock")).AddModule(new Module("Clock"));

        ModuleCompositionReport report = builder.Compose();

        Assert.Equal(["Clock", "Storage", "Api"], report.ModuleNames);
        // The service collection holds the registrations in the order Register ran, so it matches
        // the report.
        Assert.Equal(["Clock", "Storage", "Api"], Registered(services));
    }

    [Fact]
    public void RefusesAddingAfterComposingAndComposingTwice()
    {
        IDemuxerCompositionBuilder builder = new ServiceCollection().AddDemuxer(NoSettings);
        builder.Compose();

        // After Compose, adding a module or composing again is expected to throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => builder.AddModule(new Module("Late")));
        Assert.Throws<InvalidOperationException>(() => builder.Compose());
        // Compose on a builder that AddDemuxer did not create, here ForeignBuilder, is expected to
        // throw as well.
        Assert.Throws<InvalidOperationException>(() => new ForeignBuilder().Compose());
    }

    [Fact]
    public async Task ComposesAsyncUntilItsTokenIsCancelled()
    {
        ServiceCollection services = new();
        ModuleCompositionReport report = await services.AddDemuxer(NoSettings)
            .AddModule(new Module("Storage"))
            .ComposeAsync(CancellationToken.None);
        Assert.Equal(["Storage"], report.ModuleNames);

        ServiceCollection cancelledServices = new();
        Task<ModuleCompositionReport> composing = cancelledServices.AddDemuxer(NoSettings)
            .AddModule(new Module("Storage"))
            .ComposeAsync(new CancellationToken(canceled: true));

        // A token cancelled before the call gives a cancelled task rather than an exception from
        // the call itself.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => composing);
        Assert.True(composing.IsCanceled);
        // Nothing may be added, so cancellation has to be seen before the only module registers.
        Assert.Empty(cancelledServices);
    }

    [Fact]
    public void RefusesTwoModulesUnderOneName()
    {
        DuplicateModuleNameException thrown = Assert.Throws<DuplicateModuleNameException>(() => Compose(
            new Module("Storage"),
            new Module("Storage")));

        Assert.Equal("Storage", thrown.ModuleName);
    }

    [Fact]
    public void ComposesTheSameModuleOnceWhetherDecoratedOrNot()
    {
        Module storage = new("Storage");
        ServiceCollection services = new();

        // The same module, once plain and once under two decorators, is expected to count as one
        // module and to register once.
        ModuleCompositionReport report = services.AddDemuxer(NoSettings)
            .AddModule(storage)
            .AddModule(new Decorated(new Decorated(storage)))
            .Compose();

        Assert.Equal(["Storage"], report.ModuleNames);
        Assert.Equal(["Storage"], Registered(services));
    }

    [Fact]
    public void ReportsALeftOutDependencyEvenWhenACycleExists()
    {
        // A and B depend on each other, while C depends on a module nobody added.
        ModuleDependencyException thrown = Assert.Throws<ModuleDependencyException>(() => Compose(
            new Module("A", "B"),
            new Module("B", "A"),
            new Module("C", "Missing")));

        // The missing dependency is reported in preference to the cycle.
        Assert.Equal(("C", "Missing"), (thrown.ModuleName, thrown.MissingDependencyName));
    }

    [Fact]
    public void NamesTheModulesOfACycle()
    {
        ModuleCycleException thrown = Assert.Throws<ModuleCycleException>(() => Compose(
            new Module("A", "B"),
            new Module("B", "A")));

        // The cycle is named from its first module back to that module, so A appears twice.
        Assert.Equal(["A", "B", "A"], thrown.ModuleNames);
    }

    [Fact]
    public void ChoosesTheProviderTheSettingsName()
    {
        // The lowercase "disk" picks the provider named "Disk" because provider names are compared
        // ignoring case.
        Assert.Equal(["Disk"], ComposeStorage("disk", choosingFromSettings: true));
    }

    [Fact]
    public void KeepsTheFirstProviderWhenNoneIsChosen()
    {
        // The setting names Disk, but without the choice from settings the first provider, Memory,
        // is kept.
        Assert.Equal(["Memory"], ComposeStorage("Disk", choosingFromSettings: false));
        // When choosing from settings, a null setting falls back to the first provider.
        Assert.Equal(["Memory"], ComposeStorage(null, choosingFromSettings: true));
    }

    [Fact]
    public void RefusesAProviderTheCompositionDoesNotHave()
    {
        InvalidOperationException thrown = Assert.Throws<InvalidOperationException>(
            () => ComposeStorage("Tape", choosingFromSettings: true));

        // The message lists every provider in declared order.
        Assert.Equal("The module 'Storage' has no provider named 'Tape'; its providers are: Memory, Disk.", thrown.Message);
    }

    private static ModuleCompositionReport Compose(params IModule[] modules)
    {
        IDemuxerCompositionBuilder builder = new ServiceCollection().AddDemuxer(NoSettings);
        foreach (IModule module in modules)
        {
            builder.AddModule(module);
        }

        return builder.Compose();
    }

    private static string[] ComposeStorage(string? provider, bool choosingFromSettings)
    {
        // A null provider value leaves the key Storage:Provider unset in the configuration.
        IConfiguration settings = new ConfigurationBuilder()
            .AddInMemoryCollection([new("Storage:Provider", provider)])
            .Build();
        StorageComposition storage = new();
        ServiceCollection services = new();

        services.AddDemuxer(settings)
            .AddModule(choosingFromSettings ? storage.ChoosingTheProviderFromSettings() : storage)
            .Compose();

        return Registered(services);
    }

    /// <summary>
    /// Casts every descriptor's instance to Registration, so it works only while each registration
    /// in the collection is one.
    /// </summary>
    private static string[] Registered(IServiceCollection services) =>
        [.. services.Select(service => ((Registration)service.ImplementationInstance!).Name)];

    private sealed record Registration(string Name);

    private sealed class Module(string name, params string[] dependsOn) : IModule
    {
        public string Name => name;

        public IReadOnlyCollection<string> DependsOn => dependsOn;

        public void Register(IServiceCollection services, IConfiguration configuration) =>
            services.AddSingleton(new Registration(name));
    }

    /// <summary>
    /// Overrides nothing, so Name, DependsOn and Register all pass through to the wrapped module.
    /// </summary>
    private sealed class Decorated(IModule inner) : ModuleDecorator(inner);

    private sealed class StorageComposition : ModuleComposition
    {
        public override string Name => "Storage";

        protected override IReadOnlyList<(string Name, Action<IServiceCollection, IConfiguration> Register)> Providers =>
        [
            ("Memory", (services, _) => services.AddSingleton(new Registration("Memory"))),
            ("Disk", (services, _) => services.AddSingleton(new Registration("Disk"))),
        ];
    }

    /// <summary>
    /// Implements both AddModule members by returning itself, and adds nothing to any composition.
    /// </summary>
    private sealed class ForeignBuilder : IDemuxerCompositionBuilder
    {
        public IDemuxerCompositionBuilder AddModule(IModule module) => this;

        IDemuxerCompositionScope IDemuxerCompositionScope.AddModule(IModule module) => this;
    }
}
