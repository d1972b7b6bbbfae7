using System.Reflection;
using Autofac;
using Plugin.App.Services;
using Plugin.Sdk;
using Resto.Front.Api.Attributes;
using Serilog;

#pragma warning disable 108,114

  namespace Plugin {
    /// <summary>
    /// Класс инициализирующий плагин для iiko.
    /// Содержит методы для конфигурации окружения DI контейнера, а так же методы запуска и останова плагина
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class EntryPoint : EntryPointWpfV8<FrontPlugin, GeneralConstantsService> {
        /// <inheritdoc />
        protected override LoggerConfiguration GetLoggerConfiguration() {
            return new LoggerConfiguration();
        }

        public override ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly) {
            return base.PreBuild(builder, assembly);
        }
    }
}
