/*
 * Resolves the product-adding window's view model from the plug-in's Autofac container. It is
 * given a coupon, two distinct positions from active campaigns, and callbacks that capture either
 * the result or the error. The test then drives the model through selection and apply. It checks
 * that the coupon's usage balance caps selection across positions and gates both commands. It also
 * checks that a refused apply reaches the error callback rather than the result callback.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Autofac;
using Plugin.App.Models;
using Plugin.App.Models.Sync;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
    [Collection("host")]
    public class AddedProductToOrderViewModelTests
    {
        [Fact]
        public void Selected_counts_limit_the_other_positions_and_the_commands_to_the_coupon_balance_and_a_refused_apply_reports_the_error()
        {
            using var test = new TestHost().WaitForCampaigns();
            AddPositionResult result = null;
            Exception error = null;
            var coupon = test.IssueCoupon(RefillService.CoffeeRefill);
            // Distinct then Take(2) picks two different positions, so the second can be checked
            // for being blocked once the first uses up the balance.
            var positions = test.Sync.MarketingCampaigns.Where(x => x.IsActive).SelectMany(test.Marketing.GetPositionList).Distinct().Take(2).ToList();
            var window = test.EntryPoint.Container.Resolve<AddedProductToOrderViewModel>(
                new TypedParameter(typeof(IScreen), new AppRouterScreen()),
                new NamedParameter("operationService", test.Host),
                // Without credentials the host refuses the changes.
                new NamedParameter("credentials", null),
                new NamedParameter("aggregate", new AddedProductAggregate
                                                {
                                                    Order = test.Order("1001"),
                                                    Coupon = coupon,
                                                    PositionList = positions,
                                                    Result = x => result = x,
                                                    OnError = x => error = x
                                                }));
            // Reads the current value of a command's CanExecute stream by blocking on its first
            // element.
            static bool Now(IObservable<bool> canExecute) => canExecute.FirstAsync().Wait();

            // A freshly issued refill coupon starts with a balance of 2. Nothing is selected yet,
            // so every position is selectable and Apply is disabled.
            Assert.Equal(2, window.AvailableUsageAmount);
            Assert.All(window.PositionList, x => Assert.True(x.CanSelect));
            Assert.False(Now(window.ApplyCommand.CanExecute));

            // Selecting 2 on the first position spends the whole balance of 2. The first stays
            // selectable, the second no longer can be, Apply becomes possible and adding more is
            // refused.
            window.PositionList[0].SelectedCount = 2;

            Assert.True(window.PositionList[0].CanSelect);
            Assert.False(window.PositionList[1].CanSelect);
            Assert.True(Now(window.ApplyCommand.CanExecute));
            Assert.False(Now(window.AddCountCommand.CanExecute));

            // The window's close that follows needs WPF, which Mono lacks: its error is not this test's.
            window.ApplyCommand.Execute().Subscribe(_ => { }, _ => { });
            // Apply completes on another thread, so the test polls for the error. It must be an
            // InvalidOperationException, and the result callback must never have run.
            TestHost.WaitUntil(() => error != null);
            Assert.IsType<InvalidOperationException>(error);
            Assert.Null(result);
        }
    }
}
