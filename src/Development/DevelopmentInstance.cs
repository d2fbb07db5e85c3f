using System.Collections.Frozen;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Demuxer.Sdk.Composition.Development;

/// <summary>
/// Which development instance a process belongs to.
/// </summary>
/// <remarks>
/// <para>
/// Several copies of the product may run on one development machine at the same time. Each copy
/// takes an instance.
/// </para>
/// <para>
/// Instance number <c>N</c> shifts each of the ports a process opens by <c>100 * N</c>, up to
/// nine instances. A port is recognised by being the port of a local server address, that is
/// <c>localhost</c>, <c>127.0.0.1</c> or <c>[::1]</c>, and nothing else is touched.
/// </para>
/// <para>
/// <c>5432</c> is reserved in every instance because every instance shares it; each instance gets
/// its own database on it instead (see <see cref="Database"/>).
/// </para>
/// </remarks>
public readonly partial record struct DevelopmentInstance : IEquatable<DevelopmentInstance>
{
    /// <summary>
    /// The configuration key a process reads its instance number from.
    /// </summary>
    public const string VariableName = "DEMUXER_DEV_INSTANCE";

    /// <summary>
    /// Each instance takes its own block of a hundred ports above the base, so instance 3 moves
    /// 8079 to 8379.
    /// </summary>
    private const int PortsPerInstance = 100;
    private const int LastPort = 65535;

    /// <summary>
    /// Zero is the struct's default value, which is what makes None equal to
    /// default(DevelopmentInstance).
    /// </summary>
    private readonly int _number;

    private DevelopmentInstance(int number) => _number = number;

    /// <summary>
    /// No instance at all.
    /// </summary>
    /// <remarks>
    /// A process that belongs to no instance takes every port unchanged and every database its
    /// configuration names, exactly as the product does outside development.
    /// </remarks>
    public static DevelopmentInstance None => default;

    /// <summary>
    /// The instance number: <c>0</c> for none, otherwise a whole number from <c>1</c> to <c>9</c>.
    /// </summary>
    public int Number => _number;

    /// <summary>
    /// Reads the instance number from a configuration.
    /// </summary>
    /// <param name="configuration">The configuration a process's settings were composed into.</param>
    /// <exception cref="ArgumentNullException"><paramref name="configuration"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">
    /// <see cref="VariableName"/> holds something that names no instance.
    /// </exception>
    public static DevelopmentInstance Of(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A key that is not set reads as null, which Parse takes as None.
        return Parse(configuration[VariableName]);
    }

    /// <summary>
    /// Reads the instance number from its text form.
    /// </summary>
    /// <param name="value">
    /// <see langword="null"/>, empty or <c>0</c> for none, or a whole number from <c>1</c> to <c>9</c>.
    /// </param>
    /// <returns>The instance; <see cref="None"/> when carrying none.</returns>
    /// <exception cref="InvalidOperationException"><paramref name="value"/> names no instance.</exception>
    public static DevelopmentInstance Parse(string? value)
    {
        // Outside BuildFlavor.IsDebug the value is never looked at: anything, even text that names
        // no instance, yields None and never throws.
        if (BuildFlavor.IsDebug)
        {
            // Only a single character from 1 to 9 names an instance, so "01", " 1", "10" and any
            // negative number all throw.
            return value is null or [] or "0"
                ? None
                : value is [var digit and >= '1' and <= '9']
                    ? new DevelopmentInstance(digit - '0')
                    : throw new InvalidOperationException(
                        $"The variable {VariableName} holds '{value}', which names no development instance: "
                        + "leave it out, empty or 0 for none, or give a whole number from 1 to 9.");
        }
        else
        {
            return None;
        }
    }

    /// <summary>
    /// The port a process occupies once its instance is taken into account.
    /// </summary>
    /// <param name="basePort">The port the instance-less product occupies.</param>
    /// <returns><paramref name="basePort"/> unchanged for <see cref="None"/>; otherwise shifted by a hundred per instance.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="basePort"/> is not a port.</exception>
    /// <exception cref="InvalidOperationException">
    /// The shift would carry the port past the last port, or onto one every instance shares.
    /// </exception>
    public int Port(int basePort)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(basePort);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(basePort, LastPort);

        // Port 0 asks the system for any free port, so it passes through in every instance rather
        // than becoming a fixed port.
        if (basePort == 0 || Number == 0)
        {
            return basePort;
        }

        // With at most nine instances the shift is at most 900, so a base of up to 65535 cannot
        // overflow an int.
        int shifted = basePort + (PortsPerInstance * Number);

        // For instance, 65500 in instance 1 would become 65600 and is refused.
        if (shifted > LastPort)
        {
            throw new InvalidOperationException(
                $"The port {basePort.ToString(CultureInfo.InvariantCulture)} in {this} would become "
                + $"{shifted.ToString(CultureInfo.InvariantCulture)}, past the last port, {LastPort.ToString(CultureInfo.InvariantCulture)}.");
        }

        // Only the shifted port is checked: 5332 in instance 1 lands on 5432 and is refused.
        if (ReservedPorts.Contains(shifted))
        {
            throw new InvalidOperationException(
                $"The port {basePort.ToString(CultureInfo.InvariantCulture)} in {this} would become "
                + $"{shifted.ToString(CultureInfo.InvariantCulture)}, a port reserved for a service every instance "
                + "shares.");
        }

        return shifted;
    }

    /// <summary>
    /// Takes a server address into account: its port is shifted, whatever else it says is not.
    /// </summary>
    /// <param name="address">A server address, <c>http://localhost:8079/v2</c> for instance.</param>
    /// <returns>
    /// <paramref name="address"/> unchanged when it names no local server port, or when this is
    /// <see cref="None"/>; otherwise the same address with its port shifted.
    /// </returns>
    public string Address(string address)
    {
        ArgumentNullException.ThrowIfNull(address);

        if (Number == 0)
        {
            return address;
        }

        // An address that is not local, or that gives no explicit port, does not match and comes
        // back as the very same string.
        Match match = LocalAddress().Match(address);

        if (!match.Success)
        {
            return address;
        }

        var port = match.Groups["port"];
        // The group holds only ASCII digits, so NumberStyles.None parses it; a value above 65535
        // makes Port throw.
        int shifted = Port(int.Parse(port.ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture));

        return string.Concat(
            address.AsSpan(0, port.Index),
            shifted.ToString(CultureInfo.InvariantCulture),
            address.AsSpan(port.Index + port.Length));
    }

    /// <inheritdoc cref="Address(string)" />
    public Uri Address(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // OriginalString is what was configured, which the text a Uri renders may differ from.
        string original = address.OriginalString;
        string shifted = Address(original);

        // Address(string) returns the same string object when it shifts nothing, so a reference
        // check spots that case and the caller's Uri is handed back.
        return ReferenceEquals(shifted, original)
            ? address
            : new Uri(shifted, UriKind.RelativeOrAbsolute);
    }

    /// <summary>
    /// Takes a semicolon separated list of server addresses into account, shifting each in turn.
    /// </summary>
    /// <param name="addresses">Addresses separated by <c>;</c>, which Kestrel reads as one list.</param>
    /// <returns><paramref name="addresses"/> with each of its addresses taken into account.</returns>
    public string Addresses(string addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);

        // Empty entries, such as one after a trailing ;, match no address and are kept, so the
        // list keeps all its separators.
        return Number == 0
            ? addresses
            : string.Join(';', addresses.Split(';').Select(Address));
    }

    /// <summary>
    /// Gives a database name a suffix unless this is <see cref="None"/>.
    /// </summary>
    /// <param name="name">A configured database name, <c>Products</c> for instance.</param>
    /// <returns>
    /// Two databases cannot share a name on the one server, so <paramref name="name"/> for instance
    /// <c>2</c> becomes <c>Products_2</c>.
    /// </returns>
    public string Database(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return Number == 0
            ? name
            : $"{name}_{Number.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <inheritdoc />
    public override string ToString() =>
        Number == 0
            ? "none"
            : $"instance {Number.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A server address this SDK recognises: <c>http</c> or <c>https</c> on <c>localhost</c>,
    /// <c>127.0.0.1</c> or <c>[::1]</c>, whose port is in the group named <c>port</c>. The anchors stop it
    /// taking part of a longer host, so a path after the port stays untouched.
    /// </summary>
    [GeneratedRegex(@"\Ahttps?://(?:localhost|127\.0\.0\.1|\[::1\]):(?<port>[0-9]{1,5})(?:[/?#].*)?\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex LocalAddress();

    /// <summary>
    /// The ports a process may not be shifted onto because every instance shares them.
    /// </summary>
    public static IReadOnlySet<int> ReservedPorts { get; } = new[] { 5432 }.ToFrozenSet();
}
