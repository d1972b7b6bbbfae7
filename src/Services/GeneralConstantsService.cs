/*
 * Supplies fixed plugin settings through IGeneralConstantsService: license module id, release
 * version and type, a connection interval of 60, Sentry and component keys, and a disabled
 * message-queue connection.
 */
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public class GeneralConstantsService : IGeneralConstantsService
    {
        public const int PluginLicense = 21016318;
        public const string Version = "0.1.5.1";
        public string SentryDsn => "<sentry-dsn>";

        public string ReleaseType => "official";

        public int ConectionInterval => 60;

        /// <summary>
        /// Exposes the public constants through the interface, so both forms always hold the same
        /// value.
        /// </summary>
        public int PluginLicenseModuleId => PluginLicense;

        public string IikoUserPin => "<user-pin>";

        public string ReleaseVersion => Version;

        public string ComponentKey => "<component-key>";

        public string ComponentToken => "<component-token>";
        
        public bool MqConnection => false;
    }
}
