/*
 * Supplies fixed plugin settings through IGeneralConstantsService: the release version and type,
 * the licence module id, a connection interval, a user PIN, component credentials, an
 * error-reporting endpoint and a connection flag. Every value is a constant or a property
 * returning a literal.
 */
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public sealed class GeneralConstantsService : IGeneralConstantsService
    {
        public const int    PluginLicense               = 21016318                              ;
        public const string Version                     = "0.9.2.1"                             ;

        public string    SentryDsn                  => "https://SENTRY_KEY_PLACEHOLDER@sentry.braleria.example/41";
        public string    ReleaseType                => "dev";
        public int       ConectionInterval          => 60;
        /// <summary>
        /// Returns the PluginLicense constant, so the compile-time value and the interface value
        /// cannot drift apart.
        /// </summary>
        public int       PluginLicenseModuleId      => PluginLicense;
        public string    IikoUserPin                => "IIKO_USER_PIN_PLACEHOLDER";
        /// <summary>
        /// Reuses the Version constant, so the release reported at runtime matches the constant
        /// other code can read without an instance.
        /// </summary>
        public string    ReleaseVersion             => Version;
        public string    ComponentKey               => "iiko-braleria-sailplay-resto-v8";
        public string    ComponentToken             => "COMPONENT_TOKEN_PLACEHOLDER";
        public bool      MqConnection               => true;                
    }
}
