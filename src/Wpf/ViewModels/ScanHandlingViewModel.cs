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
        public ReactiveCommand<Unit, Unit>           CloseCommand   { get; set; }

        public ScanHandlingViewModel(IScreen screen, ILogger logger, Action<Exception> onError, Action<string> scanValue)
            : base(screen, logger)
        {
            _onError   = onError;
            _scanValue = scanValue;

            CloseCommand = ReactiveCommand.Create(() =>
                                                  {
                                                      _onError.Invoke(new CancelOperationException("User closed coupon scan"));
                                                      Close();
                                                  })
                                          .DisposeWith(Disposables);

            CloseCommand.ThrownExceptions
                        .Subscribe(ex => Logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel)))
                        .DisposeWith(Disposables);

            PluginContext.Notifications.BarcodeScanned
                         .Take(1)
                         .Subscribe(ScanHandle)
                         .DisposeWith(Disposables);
        }

        private void ScanHandle(string code)
        {
            Logger.Information("[{method}] scanned {code}", nameof(ScanHandle), code);
            _scanValue.Invoke(code);
            Close();
        }
    }
}
