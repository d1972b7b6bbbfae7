using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using Plugin.App.Exceptions;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно запроса сканирования купона: продолжить к сканированию или отменить
    /// </summary>
    public class ScanRequestHandlingViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger                     _logger;
        private readonly Action<Exception>           _onError;
        private readonly CompositeDisposable         _disposables = new CompositeDisposable();
        public ReactiveCommand<Unit, Unit>           ScanCheckInCommand { get; set; }
        public ReactiveCommand<Unit, Unit>           CancelCommand      { get; set; }
        public        String    UrlPathSegment { get; }      = "ScanRequestHandlingViewModel";
        public        IScreen   HostScreen     { get; }
        private       Dispatcher        Dispatcher     => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        private       AppRouter         View           => (HostScreen as AppRouterScreen)?.View;

        public ScanRequestHandlingViewModel(IScreen screen, ILogger logger, Action<Exception> onError)
        {
            HostScreen = screen;
            _logger    = logger;
            _onError   = onError;

            // Закрытие окна продолжает к окну сканирования
            ScanCheckInCommand = ReactiveCommand.Create(Close)
                                                .DisposeWith(_disposables);

            CancelCommand = ReactiveCommand.Create(() =>
                                                   {
                                                       _onError.Invoke(new CancelOperationException("User cancelled coupon scan"));
                                                       Close();
                                                   })
                                           .DisposeWith(_disposables);

            ScanCheckInCommand.ThrownExceptions
                              .Merge(CancelCommand.ThrownExceptions)
                              .Subscribe(ex => _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanRequestHandlingViewModel)))
                              .DisposeWith(_disposables);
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
