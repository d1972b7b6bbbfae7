/*
 * Opens the plugin's modal dialogs and turns their callback results into return values or
 * exceptions. Each dialog gets closures over local variables, passed as Autofac NamedParameters.
 * After ShowDialog returns, any captured exception is rethrown; otherwise the captured value is
 * returned. The scan flow runs two dialogs in sequence and stops with the exception if the first
 * reports an error.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.App.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.App.Services
{
    public class ViewService : IViewService
    {
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;

        public ViewService(ILogger logger, IDialogService dialogService)
        {
            _logger = logger;
            _dialogService = dialogService;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Shows the scan request dialog, then the scan dialog that reports the scanned string
        /// through scanValue. The locals are read right after each ShowDialog call returns. If the
        /// second dialog never calls scanValue, the method returns null.
        /// </summary>
        public string ShowScanWindow()
        {
            Exception scanException = null;
            void HandlingError(Exception ex) => scanException = ex;

            string scanValue = null;

            void GetScanValue(string message) => scanValue = message;

            _dialogService.ShowDialog<ScanRequestHandlingViewModel>(new NamedParameter("onError", (Action<Exception>)HandlingError));

            if (scanException != null)
            {
                throw scanException;
            }

            _dialogService.ShowDialog<ScanHandlingViewModel>(
                new NamedParameter("onError", (Action<Exception>)HandlingError),
                new NamedParameter("scanValue", (Action<string>)GetScanValue)
            );

            if (scanException != null)
            {
                throw scanException;
            }

            return scanValue;
        }

        /// <summary>
        /// Wraps the inputs in an AddedProductAggregate whose Result and OnError callbacks write
        /// back into locals. The result starts as an empty AddPositionResult. If the dialog closes
        /// without calling Result, the caller gets null names, a null coupon number and a usage of
        /// zero.
        /// </summary>
        public AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order,
            ICredentials credentials, ICollection<PositionEntity> entities, Coupon coupon)
        {
            Exception exception = null;
            var result = new AddPositionResult();
            var aggregate = new AddedProductAggregate
            {
                PositionList = entities,
                Result = r => result = r,
                OnError = ex => exception = ex,
                Order = order,
                Coupon = coupon
            };

            _dialogService.ShowDialog<AddedProductToOrderViewModel>(
                new NamedParameter("operationService", operationService),
                new NamedParameter("credentials", credentials),
                new NamedParameter("aggregate", aggregate)
            );

            if (exception != null)
            {
                throw exception;
            }

            return result;
        }

        public void ShowConfigurationWindow()
        {
            _dialogService.ShowDialog<ConfigurationPluginViewModel>();
        }

        public void ShowErrorWindow(string message)
        {
            // Titles are upper-cased when called, giving COUPON ERROR here and ITEM ADDED below,
            // each with an OK button.
            _dialogService.ShowNotification("Coupon Error".ToUpper(), message, "OK");
        }

        public void ShowNotificationWindow(string message)
        {
            _dialogService.ShowNotification("item Added".ToUpper(), message, "OK");
        }
    }
}
