using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Demuxer.Sdk.Composition.Settings;

/// <summary>
/// Makes settings objects from one section of the host's configuration.
/// </summary>
/// <param name="configuration">The host's configuration.</param>
/// <param name="section">The section each new instance is bound to.</param>
/// <param name="setups">The configure steps, run after binding.</param>
/// <param name="postConfigures">The post-configure steps.</param>
/// <param name="validations">The validations.</param>
internal sealed class DeclaredSectionOptionsFactory<TOptions>(
    IConfiguration configuration,
    string section,
    IEnumerable<IConfigureOptions<TOptions>> setups,
    IEnumerable<IPostConfigureOptions<TOptions>> postConfigures,
    IEnumerable<IValidateOptions<TOptions>> validations)
    : OptionsFactory<TOptions>(setups, postConfigures, validations)
    where TOptions : class
{
    /// <summary>
    /// Binds the section onto the new instance before any configure step runs, so a
    /// <c>Configure</c> still changes what the section gave.
    /// </summary>
    protected override TOptions CreateInstance(string name)
    {
        TOptions options = base.CreateInstance(name);
        configuration.GetSection(section).Bind(options);
        return options;
    }
}
