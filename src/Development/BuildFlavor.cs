namespace Demuxer.Sdk.Composition.Development;

/// <summary>
/// What kind of build this assembly is.
/// </summary>
internal static class BuildFlavor
{
    /// <summary>
    /// Whether this assembly was built with <c>DEBUG</c> defined, as a Debug build is.
    /// </summary>
    /// <remarks>
    /// A property rather than a constant, so the compiler keeps both branches of a check on it.
    /// </remarks>
    public static bool IsDebug { get; } =
#if DEBUG
        true;
#else
        false;
#endif
}
