/*
 * Stand-in of the plug-in SDK's service interfaces, with the members that the plug-in calls.
 */
using System.Reactive.Disposables;
using Autofac;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces
{
    public interface IFrontPlugin
    {
        void Configuration(ContainerBuilder builder);

        void Run(IContainer container, CompositeDisposable subscription);

        void Stop(IContainer container);
    }

    public interface IGeneralConstantsService
    {
        /// <summary>The pin of the host user under whom the plug-in edits orders.</summary>
        string IikoUserPin { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    /// <summary>Plug-in data kept on an order under a key.</summary>
    public interface IExternalDataService
    {
        string TryGetOrderExternalData(string key, IOrder order);

        void SetOrderExternalData(string key, string value, IOrder order);
    }

    public interface IAssortmentService
    {
        IProduct GetProductByNumber(string number);
    }
}

namespace Plugin.Sdk.Models
{
    using System;

    public class GeneralTerminalInfo
    {
        public Guid TerminalId { get; set; }

        public Guid TerminalsGroupId { get; set; }

        public Guid? RestaurantDepartmentId { get; set; }
    }
}

namespace Plugin.Sdk.Attributes
{
    using System;

    /// <summary>The SDK creates the class as soon as the container is built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
