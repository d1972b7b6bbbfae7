using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using Plugin.App.Models.Client;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно настройки адреса сервиса купонов
    /// </summary>
    public class ConfigurationPluginViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger                                          _logger;
        private readonly RemoteConfigurationService<PluginConfiguration> _configurationService;
        private readonly CompositeDisposable                              _disposables = new CompositeDisposable();
        [Reactive] public String                                          Address        { get; set; }
        public ReactiveCommand<Unit, Unit>                                ApplyCommand   { get; set; }
        public ReactiveCommand<Unit, Unit>                                CancelCommand  { get; set; }
        public        String    UrlPathSegment { get; }      = "ConfigurationPluginViewModel";
        public        IScreen   HostScreen     { get; }
        private       Dispatcher        Dispatcher     => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        private       AppRouter         View           => (HostScreen as AppRouterScreen)?.View;

        public ConfigurationPluginViewModel(IScreen screen,
                                            ILogger logger,
                                            RemoteConfigurationService<PluginConfiguration> configurationService)
        {
            HostScreen            = screen;
            _logger               = logger;
            _configurationService = configurationService;
            Address               = configurationService.Get().HostName;

            ApplyCommand = ReactiveCommand.Create(Apply)
                                          .DisposeWith(_disposables);

            CancelCommand = ReactiveCommand.Create(Close)
                                           .DisposeWith(_disposables);

            ApplyCommand.ThrownExceptions
                        .Merge(CancelCommand.ThrownExceptions)
                        .Subscribe(ex => _logger?.Error(ex, "[{view}] failed execute command", nameof(ConfigurationPluginViewModel)))
                        .DisposeWith(_disposables);
        }

        private void Apply()
        {
            var configuration = _configurationService.Get();
            configuration.HostName = Address;
            _configurationService.Save(configuration);
            _logger.Information("[{method}] coupon service address changed to {address}", nameof(Apply), Address);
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
