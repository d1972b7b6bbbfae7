/*
 * Opens the plug-in's windows: a scan window that returns the read code, a window that adds a
 * coupon's positions to an order and returns the result, the configuration window, and error and
 * notification messages.
 */
using System;
using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Interfaces
{
    public interface IViewService : IDisposable
    {
        string ShowScanWindow();

        AddPositionResult ShowAddPositionWindow(IOperationService operationService, IOrder order,
            ICredentials credentials, ICollection<PositionEntity> entities, Coupon coupon);

        void ShowConfigurationWindow();

        void ShowErrorWindow(string message);

        void ShowNotificationWindow(string message);
    }
}
