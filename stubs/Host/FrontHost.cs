/*
 * Stand-in of the point-of-sale host's side of the plug-in API: products from a menu file,
 * in-memory orders edited through edit sessions, order external data, the order-changed
 * notification, a barcode reader, buttons, cheque task processors, a console log and a data
 * folder. The host's licence check is the host's own and is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Host
{
    public class Product : IProduct
    {
        public Guid Id { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public IProductScale Scale { get; set; }
    }

    public class OrderItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();

        public IProduct Product { get; set; }

        public decimal Amount { get; set; }

        public string Comment { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();

        public int Number { get; set; }

        public OrderStatus Status { get; set; }

        public DateTime? PricingTime { get; set; }

        public IReadOnlyList<IOrderGuest> Guests { get; } = new List<IOrderGuest>();

        public List<OrderItem> ItemList { get; } = new List<OrderItem>();

        public IReadOnlyList<IOrderProductItem> Items => ItemList;

        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
    }

    internal class Terminal : ITerminal
    {
        public Guid Id { get; set; }

        public Guid TerminalsGroupId { get; set; }

        public Guid? DepartmentId { get; set; }
    }

    internal class Restaurant : IRestaurant
    {
        public Guid Id { get; set; }
    }

    internal class Credentials : ICredentials
    {
    }

    internal class Device : ICashRegisterInfo, IViewManager, IReceiptPrinter
    {
    }

    internal class EditSession : IEditSession
    {
        private readonly FrontHost _host;

        public EditSession(FrontHost host) => _host = host;

        public List<(Order order, Action change)> Changes { get; } = new List<(Order, Action)>();

        public bool HasChanges => Changes.Any();

        private void Change(IOrder order, Action<Order> change)
        {
            var hostOrder = _host.Orders[order.Id];
            Changes.Add((hostOrder, () => change(hostOrder)));
        }

        public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest,
            IProductSize size, OrderItemCourse course = OrderItemCourse.NotSet)
        {
            var item = new OrderItem { Product = product, Amount = amount };
            Change(order, x => x.ItemList.Add(item));
            return item;
        }

        public void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item) =>
            Change(order, _ => ((OrderItem)item).Comment = comment);

        public void DeleteOrderItem(IOrder order, IOrderProductItemStub item) =>
            Change(order, x => x.ItemList.Remove((OrderItem)item));

        public void ChangeOrderPricingTime(DateTime pricingTime, IOrder order) =>
            Change(order, x => x.PricingTime = pricingTime);

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) =>
            Change(order, x => x.ExternalData[key] = value);
    }

    public class FrontHost : IOperationService, INotificationService, IIntegrationService, ILog,
                             IHandledNotification<(string barcode, IOrder order, IOperationService os, IViewManager vm)>
    {
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Terminal _terminal;
        private readonly string _dataFolder;
        private readonly object _sync = new object();
        private readonly List<(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)> _orderButtons =
            new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();
        private readonly List<(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)> _menuButtons =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        private readonly List<Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool>> _barcodeHandlers =
            new List<Func<(string, IOrder, IOperationService, IViewManager), bool>>();
        private readonly Device _device = new Device();
        private Order _orderOnScreen;
        private readonly List<IChequeTaskProcessor> _chequeTaskProcessors = new List<IChequeTaskProcessor>();
        private readonly TextWriter _log;

        public FrontHost(string menuFile, string dataFolder, TextWriter log)
        {
            Products = JsonConvert.DeserializeObject<List<Product>>(File.ReadAllText(menuFile));
            _dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(_dataFolder);
            _log = log;
            _terminal = new Terminal
                        {
                            Id = Guid.Parse("5a1e0000-0000-4000-8000-000000000003"),
                            TerminalsGroupId = Guid.Parse("5a1e0000-0000-4000-8000-000000000002"),
                            DepartmentId = Guid.Parse("5a1e0000-0000-4000-8000-000000000001")
                        };
            Credentials = AuthenticateByPin("host");
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Log = this;
        }

        public List<Product> Products { get; }

        public Dictionary<Guid, Order> Orders { get; } = new Dictionary<Guid, Order>();

        public ICredentials Credentials { get; }

        public IReadOnlyList<IChequeTaskProcessor> ChequeTaskProcessors => _chequeTaskProcessors;

        /// <summary>The captions of the plug-in's buttons on the order screen and in the plug-ins menu.</summary>
        public IReadOnlyList<string> Buttons => _orderButtons.Select(x => x.caption).Concat(_menuButtons.Select(x => x.caption)).ToList();

        /// <summary>The code held at the barcode reader: it is read as soon as a handler listens to the reader.</summary>
        public string BarcodeAtReader { get; set; }

        public Order NewOrder()
        {
            var order = new Order { Number = Orders.Count + 1 };
            Orders.Add(order.Id, order);
            return order;
        }

        public void AddProduct(Order order, string sku, decimal amount)
        {
            var product = Products.FirstOrDefault(x => x.Number == sku) ?? throw new ArgumentException($"No product with SKU {sku}");
            var session = CreateEditSession();
            session.AddOrderProductItem(amount, product, order, null, null);
            SubmitChanges(session, Credentials);
        }

        public void PressOrderButton(Order order)
        {
            _orderOnScreen = order;
            foreach (var button in _orderButtons.ToList())
                button.callback((order, this, _device));
        }

        public void PressMenuButton()
        {
            foreach (var button in _menuButtons.ToList())
                button.callback((_device, _device));
        }

        /// <summary>Hands a code read on the order edit screen to the handlers until one takes it.</summary>
        public bool ScanBarcode(string code) =>
            _barcodeHandlers.ToList().Any(handler => handler((code, _orderOnScreen, this, _device)));

        /// <summary>Runs the cheque task processors for the order's payment or refund and returns what they print after the cheque.</summary>
        public List<XElement> PrintCheque(Order order, bool isRefund)
        {
            var task = new ChequeTask { OrderId = order.Id, IsRefund = isRefund };
            var afterCheque = _chequeTaskProcessors.ToList()
                                                   .Select(x => x.BeforeDoCheckAction(task, _device, new CashRegisterChequeExtensions(), _device))
                                                   .SelectMany(x => x.AfterCheque ?? new List<Resto.Front.Api.Data.Print.Document>())
                                                   .Select(x => x.Markup)
                                                   .ToList();
            order.Status = OrderStatus.Closed;
            return afterCheque;
        }

        public IRestaurant GetHostRestaurant() => new Restaurant { Id = _terminal.DepartmentId.Value };

        public ITerminal GetHostTerminal() => _terminal;

        /// <summary>
        /// Any pin, including a wrong one, gives credentials here, unlike the real host, which
        /// authenticates the user that the pin belongs to.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public IReadOnlyList<IProduct> GetAllProducts() => Products;

        public IProduct GetProductById(Guid productId) => Products.FirstOrDefault(x => x.Id == productId);

        public IOrder TryGetOrderById(Guid orderId) => Orders.TryGetValue(orderId, out var order) ? order : null;

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            Orders[order.Id].ExternalData.TryGetValue(key, out var value) ? value : null;

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            if (credentials is null)
                throw new InvalidOperationException("Changes need credentials");
            List<Order> changed;
            lock (_sync)
            {
                var changes = ((EditSession)session).Changes;
                changes.ForEach(x => x.change());
                changed = changes.Select(x => x.order).Distinct().ToList();
            }

            changed.ForEach(x => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(x)));
        }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IHandledNotification<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned => this;

        public IDisposable Subscribe(Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> handler)
        {
            var subscription = AddUntilDisposed(_barcodeHandlers, handler);
            var code = BarcodeAtReader;
            BarcodeAtReader = null;
            if (code != null)
                ScanBarcode(code);
            return subscription;
        }

        public string GetDataStorageDirectoryPath() => _dataFolder;

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
            AddUntilDisposed(_orderButtons, (caption, callback));

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
            AddUntilDisposed(_menuButtons, (caption, callback));

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) =>
            AddUntilDisposed(_chequeTaskProcessors, processor);

        private static IDisposable AddUntilDisposed<T>(List<T> list, T item)
        {
            list.Add(item);
            return Disposable.Create(() => list.Remove(item));
        }

        public void Info(string message) => Write("INF", message);

        public void Warn(string message) => Write("WRN", message);

        public void Error(string message) => Write("ERR", message);

        private void Write(string level, string message)
        {
            lock (_log)
                _log.WriteLine($"{DateTime.Now:HH:mm:ss} [{level}] {message}");
        }
    }
}
