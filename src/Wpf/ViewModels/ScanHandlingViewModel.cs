using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using Plugin.App.Exceptions;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно ожидания сканирования: первый считанный сканером код передаётся в scanValue
    /// </summary>
    public class ScanHandlingViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger                     _logger;
        private readonly Action<Exception>           _onError;
        private readonly Action<string>              _scanValue;
        private readonly CompositeDisposable         _disposables = new CompositeDisposable();
        public ReactiveCommand<Unit, Unit>           CloseCommand   { get; set; }
        public        String    UrlPathSegment { get; }      = "ScanHandlingViewModel";
        public        IScreen   HostScreen     { get; }
        private       Dispatcher        Dispatcher     => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        private       AppRouter         View           => (HostScreen as AppRouterScreen)?.View;

        public ScanHandlingViewModel(IScreen screen, ILogger logger, Action<Exception> onError, Action<string> scanValue)
        {
            HostScreen = screen;
            _logger    = logger;
            _onError   = onError;
            _scanValue = scanValue;

            CloseCommand = ReactiveCommand.Create(() =>
                                                  {
                                                      _onError.Invoke(new CancelOperationException("User closed coupon scan"));
                                                      Close();
                                                  })
                                          .DisposeWith(_disposables);

            CloseCommand.ThrownExceptions
                        .Subscribe(ex => _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel)))
                        .DisposeWith(_disposables);

            PluginContext.Notifications.BarcodeScanned
                         .Take(1)
                         .Subscribe(ScanHandle)
                         .DisposeWith(_disposables);
        }

        private void ScanHandle(string code)
        {
            _logger.Information("[{method}] scanned {code}", nameof(ScanHandle), code);
            _scanValue.Invoke(code);
            Close();
        }

        private void Close()
        {
            try
            {
                Dispatcher?.BeginInvoke(new Action(() => View.Close()));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public void Dispose() => _disposables.Dispose();
    }
}
