/*
 * Backs the window that edits the coupon service address. Address starts from the saved HostName;
 * Apply stores it back and closes the window, and Cancel closes without saving. Failures in either
 * command are logged.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Models.Client;
using Plugin.Sdk.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно настройки адреса сервиса купонов
    /// </summary>
    public class ConfigurationPluginViewModel : WindowViewModel
    {
        private readonly RemoteConfigurationService<PluginConfiguration> _configurationService;
        [Reactive] public String                                          Address        { get; set; }
        public ReactiveCommand<Unit, Unit>                                ApplyCommand   { get; set; }
        public ReactiveCommand<Unit, Unit>                                CancelCommand  { get; set; }

        public ConfigurationPluginViewModel(IScreen screen,
                                            ILogger logger,
                                            RemoteConfigurationService<PluginConfiguration> configurationService)
            : base(screen, logger)
        {
            _configurationService = configurationService;
            // Read once here, so a change saved elsewhere while the window is open is not shown.
            Address               = configurationService.Get().HostName;

            ApplyCommand = ReactiveCommand.Create(Apply)
                                          .DisposeWith(Disposables);

            CancelCommand = ReactiveCommand.Create(Close)
                                           .DisposeWith(Disposables);

            ApplyCommand.ThrownExceptions
                        .Merge(CancelCommand.ThrownExceptions)
                        .Subscribe(ex => Logger?.Error(ex, "[{view}] failed execute command", nameof(ConfigurationPluginViewModel)))
                        .DisposeWith(Disposables);
        }

        private void Apply()
        {
            // Takes the current configuration and changes only HostName, so the other settings are
            // saved as they are.
            var configuration = _configurationService.Get();
            configuration.HostName = Address;
            // ClientCouponService reads the configuration on each request and fetches a new token
            // when HostName differs, so the new address is used from the next call.
            _configurationService.Save(configuration);
            Logger.Information("[{method}] coupon service address changed to {address}", nameof(Apply), Address);
            Close();
        }
    }
}
