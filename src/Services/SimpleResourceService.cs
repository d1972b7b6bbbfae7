/*
 * Loads the plugin's resources and themes through the base resource service as soon as it is
 * constructed, always with the light theme.
 */
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис для обработки ресурсов плагина и тем оформления
    /// </summary>
    public class SimpleResourceService : ResourceService
    {
        protected override bool IsDarkTheme => false;

        public SimpleResourceService()
        {
            Load();
        }
    }
}
