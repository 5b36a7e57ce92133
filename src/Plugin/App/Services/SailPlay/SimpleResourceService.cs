/*
 * A resource service whose dark or light theme follows the DarkMode setting, read from the plugin
 * configuration on every access; resources are loaded in the constructor.
 */
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services.SailPlay;

public class SimpleResourceService : ResourceService
{
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _config;

    public SimpleResourceService(RemoteConfigurationService<SailPlayPluginConfig> config)
    {
        _config = config;
        Load();
    }
    protected override bool IsDarkTheme => _config.Get().DarkMode;
}
