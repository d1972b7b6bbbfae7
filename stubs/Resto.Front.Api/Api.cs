/*
 * Stand-in of the host's plug-in API (Resto.Front.Api): the host program itself is not rebuilt.
 * It holds only the members that the plug-in, the SDK stand-in and the host stand-in call; the
 * host stand-in (stubs/Host) sets PluginContext before it creates the plug-in's entry point.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The host's services, as the host hands them to a plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }

        public static IIntegrationService Integration { get; set; }

        public static ILog Log { get; set; }
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }

    public interface IOperationService
    {
        IRestaurant GetHostRestaurant();

        ITerminal GetHostTerminal();

        ICredentials AuthenticateByPin(string pin);

        IReadOnlyList<IProduct> GetAllProducts();

        IProduct GetProductById(Guid productId);

        IOrder TryGetOrderById(Guid orderId);

        string TryGetOrderExternalDataByKey(IOrder order, string key);

        IEditSession CreateEditSession();

        void SubmitChanges(IEditSession session, ICredentials credentials);

        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);

        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    }

    /// <summary>Order changes collected and applied together by IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        bool HasChanges { get; }

        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest,
            IProductSize size, OrderItemCourse course = OrderItemCourse.NotSet);

        void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item);

        void DeleteOrderItem(IOrder order, IOrderProductItemStub item);

        void ChangeOrderPricingTime(DateTime pricingTime, IOrder order);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        /// <summary>Codes read by the barcode scanner on the order edit screen that the host itself does not know.</summary>
        IHandledNotification<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned { get; }
    }

    /// <summary>
    /// A notification whose handlers answer whether they took it; the host stops at the first that does.
    /// The host API's own name of this type was not at hand: the plug-in does not name it.
    /// </summary>
    public interface IHandledNotification<T>
    {
        IDisposable Subscribe(Func<T, bool> handler);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    using Resto.Front.Api.Data.Common;

    public interface IRestaurant : IEntity
    {
    }

    public interface ITerminal : IEntity
    {
        Guid TerminalsGroupId { get; }

        Guid? DepartmentId { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    using Resto.Front.Api.Data.Common;

    public interface IProduct : IEntity
    {
        /// <summary>The product's SKU.</summary>
        string Number { get; }

        string Name { get; }

        IProductScale Scale { get; }
    }

    public interface IProductScale
    {
        IProductSize DefaultSize { get; }
    }

    public interface IProductSize : IEntity
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Common;

    public enum OrderStatus
    {
        New,
        Closed
    }

    public enum OrderItemCourse
    {
        NotSet
    }

    public interface IOrder : IEntity
    {
        int Number { get; }

        OrderStatus Status { get; }

        IReadOnlyList<IOrderGuest> Guests { get; }

        IReadOnlyList<IOrderProductItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IOrderGuest : IEntity
    {
    }

    public interface IOrderProductItemStub : IEntity
    {
    }

    public interface IOrderProductItem : IOrderProductItemStub
    {
        IProduct Product { get; }

        decimal Amount { get; }

        string Comment { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Print
{
    using System.Xml.Linq;

    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    using Resto.Front.Api.Data.Print;

    public class BeforeDoCheckActionResult
    {
        /// <summary>Documents that the host prints after the cheque.</summary>
        public List<Document> AfterCheque { get; set; }
    }

    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid OrderId { get; set; }

        public bool IsRefund { get; set; }
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Devices
{
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.UI;

    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
    }
}
