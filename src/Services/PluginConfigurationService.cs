/*
 * Provides the plugin configuration through the remote configuration base class, naming the cloud
 * configuration file and building a default configuration. The default points at the refill
 * service host and message bus and takes the sale point, terminal group and terminal ids from the
 * terminal info.
 */
using Plugin.App.Models.Client;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;

namespace Plugin.App.Services
{
    public class PluginConfigurationService : RemoteConfigurationService<PluginConfiguration>
    {
        private GeneralTerminalInfo _terminalInfo;
        private IOperationService _operationService;

        public PluginConfigurationService(IPluginIntegrationService integrationService,
                                          GeneralTerminalInfo terminalInfo,
                                          IOperationService operationService)
            : base(integrationService)
        {
            _terminalInfo = terminalInfo;
            _operationService = operationService;
        }

        /// <summary>
        /// Конфигурационный файл из облака
        /// </summary>
        protected override string ConfigFileName => "coupon_service_conf.json";

        protected override PluginConfiguration GetDefaultConfig()
        {
            var host = _operationService.GetHostRestaurant();

            return new PluginConfiguration
                            {
                                HostName = "https://refill-service.example",
                                MessageBusAddress = "refill-service.example",
                                MessageBusPassword = "<message-bus-password>",
                                MessageBusPort = 5524,
                                SalePointId = _terminalInfo.RestaurantDepartmentId ?? System.Guid.Empty,
                                TerminalGroupId = _terminalInfo.TerminalsGroupId,
                                TerminalId = _terminalInfo.TerminalId,
                                MessageBusLogin = "refill",
                            };
        }
    }
}
