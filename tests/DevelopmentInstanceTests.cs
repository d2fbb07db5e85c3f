/*
 * Tests DevelopmentInstance and AddDemuxerDevelopmentInstance. With instance 2, local ports in
 * single addresses, in lists of addresses and in configuration values are each shifted up by 200,
 * and database names get the suffix "_2". Remote or portless addresses are left as they are, and
 * values from environment variables or the command line are not shifted. Instance text "0" parses
 * to None and "10" is refused, as are shifts past the last port or onto a reserved one. No source
 * is added outside Development or when no instance is set.
 */
using Demuxer.Sdk.Composition.Development;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Demuxer.Sdk.Composition.Tests;

public sealed class DevelopmentInstanceTests
{
    [Fact]
    public void ShiftsPortsAddressesAndDatabaseNamesForItsInstance()
    {
        DevelopmentInstance instance = DevelopmentInstance.Of(new ConfigurationBuilder()
            .AddInMemoryCollection([new(DevelopmentInstance.VariableName, "2")])
            .Build());

        // For instance 2, 8080 becomes 8280 and 8443 becomes 8643, including in an IPv6 loopback
        // Uri.
        Assert.Equal(8280, instance.Port(8080));
        Assert.Equal("http://localhost:8280/v2", instance.Address("http://localhost:8080/v2"));
        Assert.Equal(new Uri("https://[::1]:8643"), instance.Address(new Uri("https://[::1]:8443")));
        // Each address in the list shifts on its own, 5000 to 5200 and 5001 to 5201, and the empty
        // entry between the two semicolons is kept.
        Assert.Equal("http://127.0.0.1:5200;;http://localhost:5201", instance.Addresses("http://127.0.0.1:5000;;http://localhost:5001"));
        Assert.Equal("Products_2", instance.Database("Products"));
    }

    [Fact]
    public void RefusesTextThatNamesNoInstance()
    {
        Assert.Equal(DevelopmentInstance.None, DevelopmentInstance.Parse("0"));
        InvalidOperationException thrown = Assert.Throws<InvalidOperationException>(() => DevelopmentInstance.Parse("10"));
        // The message quotes the text it refused.
        Assert.Contains("'10'", thrown.Message);
    }

    [Fact]
    public void RefusesAShiftPastTheLastPortOrOntoAReservedOne()
    {
        DevelopmentInstance instance = DevelopmentInstance.Parse("1");

        // Per the test's name, 65500 is expected to shift past the last port, 65535, and 5332 onto
        // a reserved port; both throw.
        Assert.Throws<InvalidOperationException>(() => instance.Port(65500));
        Assert.Throws<InvalidOperationException>(() => instance.Port(5332));
    }

    [Fact]
    public void LeavesRemoteAndPortlessAddressesAlone()
    {
        DevelopmentInstance instance = DevelopmentInstance.Parse("1");
        string remote = "http://example.com:8080";
        string portless = "http://localhost/v2";

        // Assert.Same checks that an address left unchanged comes back as the very same string
        // instance.
        Assert.Same(remote, instance.Address(remote));
        Assert.Same(portless, instance.Address(portless));
    }

    [Fact]
    public void ShiftsTheLocalPortsAConfigurationNamesAndLogsThem()
    {
        RecordingLogs logs = new();
        IConfiguration configuration = WithInstance(
                """{ "urls": "http://localhost:5000;http://example.com:5000", "Storage": { "Address": "http://127.0.0.1:6379" } }""")
            .AddDemuxerDevelopmentInstance("development", logs)
            .Build();

        // Only the localhost entry is shifted, 5000 to 5200; the example.com entry keeps 5000.
        Assert.Equal("http://localhost:5200;http://example.com:5000", configuration["urls"]);
        Assert.Equal("http://127.0.0.1:6579", configuration["Storage:Address"]);
        // Exactly one log message is expected, naming the instance and each key's old and new
        // port.
        string logged = Assert.Single(logs.Messages);
        Assert.Contains("instance 2", logged);
        Assert.Contains("Storage:Address: 6379->6579", logged);
        Assert.Contains("urls: 5000->5200", logged);
    }

    [Fact]
    public void LeavesAddressesFromEnvironmentVariablesAndTheCommandLineAlone()
    {
        Environment.SetEnvironmentVariable("DEMUXER_TEST_Storage__Address", "http://localhost:6380");
        IConfiguration configuration = WithInstance(
                """{ "urls": "http://localhost:5000", "Storage": { "Address": "http://localhost:6379" } }""")
            .AddEnvironmentVariables("DEMUXER_TEST_")
            .AddCommandLine(["--urls", "http://localhost:5001"])
            .AddDemuxerDevelopmentInstance("Development")
            .Build();

        // The environment variable's 6380 and the command line's 5001 are kept unshifted, even
        // though those sources are added before the instance.
        Assert.Equal("http://localhost:6380", configuration["Storage:Address"]);
        Assert.Equal("http://localhost:5001", configuration["urls"]);
    }

    [Fact]
    public void AddsNoSourceOutsideDevelopmentOrWithoutAnInstance()
    {
        IConfigurationBuilder production = WithInstance("""{ "urls": "http://localhost:5000" }""");
        IConfigurationBuilder noInstance = new ConfigurationBuilder().AddJsonFile(JsonFile("""{ "urls": "http://localhost:5000" }"""));

        // Outside Development the builder keeps its two sources, the JSON file and the in-memory
        // instance setting.
        Assert.Equal(2, production.AddDemuxerDevelopmentInstance("Production").Sources.Count);
        // Without an instance setting, only the JSON source remains.
        Assert.Single(noInstance.AddDemuxerDevelopmentInstance("Development").Sources);
    }

    /// <summary>
    /// The instance setting comes from an in-memory source added after the JSON file.
    /// </summary>
    private static IConfigurationBuilder WithInstance(string json) =>
        new ConfigurationBuilder()
            .AddJsonFile(JsonFile(json))
            .AddInMemoryCollection([new(DevelopmentInstance.VariableName, "2")]);

    private static string JsonFile(string json)
    {
        string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Serves as both the logger factory and the logger, recording each formatted message so a test
    /// can count and read them.
    /// </summary>
    private sealed class RecordingLogs : ILoggerFactory, ILogger
    {
        public List<string> Messages { get; } = [];

        public ILogger CreateLogger(string categoryName) => this;

        public void AddProvider(ILoggerProvider provider)
        {
        }

        public void Dispose()
        {
        }

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Messages.Add(formatter(state, exception));
    }
}
