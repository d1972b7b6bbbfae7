/*
 * Backs the window that asks whether to go on to scanning a coupon. Going on only closes the
 * window, while cancelling first hands a CancelOperationException to onError, so the caller tells
 * the two apart by whether onError was called. Failures in either command are logged.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Exceptions;
using ReactiveUI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно запроса сканирования купона: продолжить к сканированию или отменить
    /// </summary>
    public class ScanRequestHandlingViewModel : WindowViewModel
    {
        private readonly Action<Exception>           _onError;
        public ReactiveCommand<Unit, Unit>           ScanCheckInCommand { get; set; }
        public ReactiveCommand<Unit, Unit>           CancelCommand      { get; set; }

        public ScanRequestHandlingViewModel(IScreen screen, ILogger logger, Action<Exception> onError)
            : base(screen, logger)
        {
            _onError = onError;

            // Закрытие окна продолжает к окну сканирования
            ScanCheckInCommand = ReactiveCommand.Create(Close)
                                                .DisposeWith(Disposables);

            // The cancel is reported before Close, which only queues the window's closing on its
            // dispatcher, so the caller hears of it while the window is still open.
            CancelCommand = ReactiveCommand.Create(() =>
                                                   {
                                                       _onError.Invoke(new CancelOperationException("User cancelled coupon scan"));
                                                       Close();
                                                   })
                                           .DisposeWith(Disposables);

            ScanCheckInCommand.ThrownExceptions
                              .Merge(CancelCommand.ThrownExceptions)
                              .Subscribe(ex => Logger?.Error(ex, "[{view}] failed execute command", nameof(ScanRequestHandlingViewModel)))
                              .DisposeWith(Disposables);
        }
    }
}
