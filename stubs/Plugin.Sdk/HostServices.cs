/*
 * Stand-in of the plug-in SDK's services over the host's API: the data folder, order external
 * data, the assortment and the host's log.
 */
using System.Linq;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Sdk.Services
{
    internal class PluginIntegrationService : IPluginIntegrationService
    {
        public string GetDataStorageDirectoryPath() => PluginContext.Integration.GetDataStorageDirectoryPath();
    }

    internal class ExternalDataService : IExternalDataService
    {
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;

        public ExternalDataService(IOperationService operationService, ICredentials credentials)
        {
            _operationService = operationService;
            _credentials = credentials;
        }

        public string TryGetOrderExternalData(string key, IOrder order) =>
            _operationService.TryGetOrderExternalDataByKey(order, key);

        public void SetOrderExternalData(string key, string value, IOrder order)
        {
            var session = _operationService.CreateEditSession();
            session.AddOrderExternalData(key, value, false, order);
            _operationService.SubmitChanges(session, _credentials);
        }
    }

    internal class AssortmentService : IAssortmentService
    {
        private readonly IOperationService _operationService;

        public AssortmentService(IOperationService operationService) => _operationService = operationService;

        public IProduct GetProductByNumber(string number) =>
            _operationService.GetAllProducts().FirstOrDefault(x => x.Number == number);
    }

    /// <summary>Hands the plug-in's log events to the host's log.</summary>
    internal class HostLogSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage() + (logEvent.Exception is null ? "" : " " + logEvent.Exception.Message);
            if (logEvent.Level >= LogEventLevel.Error)
                PluginContext.Log.Error(message);
            else if (logEvent.Level == LogEventLevel.Warning)
                PluginContext.Log.Warn(message);
            else
                PluginContext.Log.Info(message);
        }
    }
}
