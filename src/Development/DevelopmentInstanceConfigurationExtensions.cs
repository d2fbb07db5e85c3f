using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Demuxer.Sdk.Composition.Development;

/// <summary>
/// Adds a development instance's configuration source to a configuration.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="DevelopmentInstance"/> so that type carries nothing but what it
/// computes: the extension knows of configuration providers, nothing else does.
/// </remarks>
public static class DevelopmentInstanceConfigurationExtensions
{
    /// <summary>
    /// The key a host reads its listening addresses from, as one list separated by ;.
    /// </summary>
    private const string UrlsKey = "urls";

    /// <summary>
    /// Adds a source that shifts the local server ports the configuration names to those of the
    /// process's development instance.
    /// </summary>
    /// <param name="builder">The configuration being built.</param>
    /// <param name="environmentName">
    /// The host's environment, which the caller reads from the host it used to configure the app.
    /// </param>
    /// <param name="logs">
    /// Where the process notes which development instance it runs as and which ports were shifted.
    /// Left out, nothing is logged.
    /// </param>
    /// <returns><paramref name="builder"/>, for chaining.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="builder"/> or <paramref name="environmentName"/> is <see langword="null"/>.
    /// </exception>
    /// <remarks>
    /// Does nothing outside <see cref="Environments.Development"/>, whatever
    /// <see cref="DevelopmentInstance.VariableName"/> carries, so a stray value cannot make a packaged
    /// product fail to start.
    /// </remarks>
    public static IConfigurationBuilder AddDemuxerDevelopmentInstance(
        this IConfigurationBuilder builder,
        string environmentName,
        ILoggerFactory? logs = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(environmentName);

        // Environment names are compared ignoring case, as the host itself compares them.
        if (!string.Equals(environmentName, Environments.Development, StringComparison.OrdinalIgnoreCase))
        {
            return builder;
        }

        // The sources added so far are built once: the ports can only be shifted once the
        // addresses they hold are known.
        IConfigurationRoot configuration = builder.Build();

        // The temporary configuration is disposed on every way out, including when Of throws.
        try
        {
            // In a debug build a value that names no instance throws here, and building the
            // configuration stops.
            DevelopmentInstance instance = DevelopmentInstance.Of(configuration);

            // With no instance the builder is left exactly as it came, with no source added.
            if (instance == DevelopmentInstance.None)
            {
                return builder;
            }

            (List<KeyValuePair<string, ShiftedValue>> rewritten, int winningProviderIndex) =
                Rewritten(configuration.Providers.ToArray(), instance);

            logs?.CreateLogger(typeof(DevelopmentInstanceConfigurationExtensions).FullName!).LogInformation(
                "This process runs as the development {Instance}, and listens on and points to its ports: {Ports}.",
                instance,
                rewritten.Count == 0
                    ? "no key carried a local address to shift"
                    : string.Join("; ", rewritten.Select(key => key.Key + ": " + PortsOf(key.Value))));

            // Placed right after the last source whose value was shifted, so it wins over that source
            // while every source added after it still wins over the shifted value.
            if (rewritten.Count > 0)
            {
                // Sources and the providers Build made from them share one order, so a provider
                // index is also a place in Sources.
                builder.Sources.Insert(
                    winningProviderIndex,
                    new MemoryConfigurationSource
                    {
                        InitialData = rewritten.Select(key => new KeyValuePair<string, string?>(
                            key.Key,
                            key.Value.Shifted)),
                    });
            }

            return builder;
        }
        finally
        {
            // A builder that builds to itself stays in use.
            if (!ReferenceEquals(configuration, builder))
            {
                (configuration as IDisposable)?.Dispose();
            }
        }
    }

    private static (List<KeyValuePair<string, ShiftedValue>> Rewritten, int WinningProviderIndex)
        Rewritten(IReadOnlyList<IConfigurationProvider> providers, DevelopmentInstance instance)
    {
        List<KeyValuePair<string, ShiftedValue>> rewritten = [];
        // Stays 0 only when nothing is rewritten, and then no source is inserted.
        int winningProviderIndex = 0;

        // Every key a JSON file holds, and the host's urls key wherever it is set.
        string[] keys = [.. providers
            .OfType<JsonConfigurationProvider>()
            .SelectMany(provider => KeysOf(provider, null))
            .Append(UrlsKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        foreach (string key in keys)
        {
            // A key no provider holds, or whose winning value is null, is skipped.
            if (Winner(providers, key) is not (var index, { } original))
            {
                continue;
            }

            // Decided by the provider that wins: a JSON address overridden by an environment
            // variable is left alone. The urls arm precedes the JSON one, so urls is read as a
            // list wherever it is set, except on the command line.
            string shifted = providers[index] switch
            {
                CommandLineConfigurationProvider => original, // A value given on the command line is taken as given.
                _ when key.Equals(UrlsKey, StringComparison.OrdinalIgnoreCase)
                    => instance.Addresses(original),
                JsonConfigurationProvider => instance.Address(original),

                // Any other provider's value is left as configured.
                _ => original,
            };

            // Only a real change yields an override, so an unshifted key never shadows another
            // source.
            if (string.Equals(shifted, original, StringComparison.Ordinal))
            {
                continue;
            }

            rewritten.Add(new(key, new() { Original = original, Shifted = shifted }));
            // The furthest winner decides the insertion point: winners at 1 and 3 put the new
            // source at 4, after both.
            winningProviderIndex = Math.Max(winningProviderIndex, index + 1);
        }

        return (rewritten, winningProviderIndex);
    }

    /// <summary>
    /// Renders a shifted value as the ports it pointed to and the ones it points to now.
    /// </summary>
    /// <remarks>
    /// A list of addresses separated by <c>;</c> is compared address by address, so only the ports
    /// that changed are named; when the two lists differ in length the whole values are compared.
    /// </remarks>
    private static string PortsOf(ShiftedValue value)
    {
        string[] original = value.Original.Split(';');
        string[] shifted = value.Shifted.Split(';');

        if (original.Length != shifted.Length)
        {
            original = [value.Original];
            shifted = [value.Shifted];
        }

        return string.Join(
            ", ",
            original
                .Zip(shifted)
                .Where(pair => !string.Equals(pair.First, pair.Second, StringComparison.Ordinal))
                .Select(pair => PortOf(pair.First) + "->" + PortOf(pair.Second)));
    }

    /// <summary>
    /// A value that is not an absolute URI is shown as it stands.
    /// </summary>
    private static string PortOf(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            ? uri.Port.ToString(CultureInfo.InvariantCulture)
            : address;

    /// <summary>
    /// The provider whose value a configuration would read for <paramref name="key"/>, and that value.
    /// </summary>
    /// <remarks>
    /// A later provider wins over an earlier one, so the winner is the last provider holding the key.
    /// </remarks>
    private static (int Index, string? Value)? Winner(IReadOnlyList<IConfigurationProvider> providers, string key)
    {
        // Walked from the last provider, since the last one holding the key is the one a
        // configuration reads.
        for (int index = providers.Count - 1; index >= 0; index--)
        {
            if (providers[index].TryGet(key, out string? value))
            {
                return (index, value);
            }
        }

        return null;
    }

    /// <summary>
    /// Every key a provider holds a value for, as the colon-separated paths a configuration reads them by.
    /// </summary>
    /// <remarks>
    /// Each child path is checked for a value of its own and then walked further, since a section may
    /// hold both.
    /// </remarks>
    private static IEnumerable<string> KeysOf(IConfigurationProvider provider, string? parentPath)
    {
        // GetChildKeys can hand back one child key per value below the path, so duplicates are
        // dropped before each child is walked.
        foreach (string key in provider
            .GetChildKeys([], parentPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            // Top-level keys have no parent and are used as they stand.
            string path = parentPath == null
                ? key
                : ConfigurationPath.Combine(parentPath, key);

            if (provider.TryGet(path, out _))
            {
                yield return path;
            }

            foreach (string child in KeysOf(provider, path))
            {
                yield return child;
            }
        }
    }
}

/// <summary>
/// Both forms are kept: the log shows the port before and after, while the inserted source needs
/// only Shifted.
/// </summary>
internal sealed record ShiftedValue
{
    /// <summary>
    /// The value as the configuration read it.
    /// </summary>
    public required string Original { get; init; }

    /// <summary>
    /// The same value with its port shifted, or equal to <see cref="Original"/> when it named none.
    /// </summary>
    public required string Shifted { get; init; }
}
