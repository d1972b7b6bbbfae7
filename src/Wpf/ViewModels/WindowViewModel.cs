/*
 * Base for the plug-in's window view models. It keeps the router screen and logger, gathers
 * subscriptions in Disposables for Dispose, and closes the window through its view's dispatcher.
 */
using System;
using System.Reactive.Disposables;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Модель окна плагина: экран, закрытие окна и освобождение подписок
    /// </summary>
    public abstract class WindowViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        protected readonly ILogger             Logger;
        protected readonly CompositeDisposable Disposables = new CompositeDisposable();
        public        String    UrlPathSegment => GetType().Name;
        public        IScreen   HostScreen     { get; }
        /// <summary>
        /// Null when HostScreen is not an AppRouterScreen or has no view, and then Close does
        /// nothing.
        /// </summary>
        private       Dispatcher        Dispatcher     => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        private       AppRouter         View           => (HostScreen as AppRouterScreen)?.View;

        protected WindowViewModel(IScreen screen, ILogger logger)
        {
            HostScreen = screen;
            Logger     = logger;
        }

        protected void Close()
        {
            try
            {
                // BeginInvoke only queues the close on the window's thread, so Close can be called
                // from any thread; the catch covers the queuing, not the close itself.
                Dispatcher?.BeginInvoke(new Action(() => View.Close()));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        public void Dispose() => Disposables.Dispose();
    }
}
