/*
 * Backs the window that waits for a coupon code from the host's barcode reader. On construction it
 * subscribes to the host's order-edit barcode notification. The first code read ends the
 * subscription, goes to the scanValue callback and closes the window. The close command instead
 * ends the subscription and hands a CancelOperationException to onError.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Exceptions;
using ReactiveUI;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно ожидания сканирования: первый считанный сканером код передаётся в scanValue
    /// </summary>
    public class ScanHandlingViewModel : WindowViewModel
    {
        private readonly Action<Exception>           _onError;
        private readonly Action<string>              _scanValue;
        /// <summary>
        /// Holds the barcode subscription; once disposed, it also disposes at once any subscription
        /// assigned to it later.
        /// </summary>
        private readonly SerialDisposable            _scanSubscription = new SerialDisposable();
        public ReactiveCommand<Unit, Unit>           CloseCommand   { get; set; }

        public ScanHandlingViewModel(IScreen screen, ILogger logger, Action<Exception> onError, Action<string> scanValue)
            : base(screen, logger)
        {
            _onError   = onError;
            _scanValue = scanValue;

            CloseCommand = ReactiveCommand.Create(() =>
                                                  {
                                                      // Stops listening before reporting the cancel, so a
                                                      // code read afterwards is not taken by this window.
                                                      _scanSubscription.Dispose();
                                                      _onError.Invoke(new CancelOperationException("User closed coupon scan"));
                                                      Close();
                                                  })
                                          .DisposeWith(Disposables);

            CloseCommand.ThrownExceptions
                        .Subscribe(ex => Logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel)))
                        .DisposeWith(Disposables);

            // Код сканера принимается, пока окно открыто
            _scanSubscription.DisposeWith(Disposables);
            // If the handler runs before Subscribe returns, ScanHandle has already disposed
            // _scanSubscription, and the returned subscription is disposed as soon as it is
            // assigned here.
            _scanSubscription.Disposable = PluginContext.Notifications.OrderEditBarcodeScanned
                                                        .Subscribe(x => ScanHandle(x.barcode));
        }

        /// <summary>Берёт первый считанный код; следующие остаются хосту</summary>
        private bool ScanHandle(string code)
        {
            // Also covers a code that arrives after the close command, which disposes the
            // subscription first.
            if (_scanSubscription.IsDisposed)
                return false;
            _scanSubscription.Dispose();
            Logger.Information("[{method}] scanned {code}", nameof(ScanHandle), code);
            // The callback runs on the thread that raised the notification; only the close is
            // handed to the window's dispatcher.
            _scanValue.Invoke(code);
            Close();
            return true;
        }
    }
}
