using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Demuxer.Sdk.Composition.Modules;

/// <summary>
/// A module that wraps another and hands on to it whatever it does not change.
/// </summary>
/// <param name="inner">The module wrapped.</param>
public abstract class ModuleDecorator(IModule inner) : IModule
{
    /// <summary>
    /// Kept as a field, not only as the parameter, so <see cref="Unwrap"/> can reach it on any decorator.
    /// </summary>
    private readonly IModule _inner = inner;

    /// <inheritdoc />
    public virtual string Name => _inner.Name;

    /// <inheritdoc />
    public virtual IReadOnlyCollection<string> DependsOn => _inner.DependsOn;

    /// <inheritdoc />
    public virtual void Register(IServiceCollection services, IConfiguration configuration) =>
        _inner.Register(services, configuration);

    /// <summary>
    /// The module under every decorator that wraps it.
    /// </summary>
    /// <param name="module">A module, decorated any number of times or not at all.</param>
    /// <returns>The first module, following the inner ones, that is not a decorator.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="module"/> is <see langword="null"/>.</exception>
    public static IModule Unwrap(IModule module)
    {
        ArgumentNullException.ThrowIfNull(module);

        while (module is ModuleDecorator decorator)
        {
            module = decorator._inner;
        }

        return module;
    }
}
