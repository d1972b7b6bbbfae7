/*
 * Drives a WPF dialog where the user picks how many units of each listed position to add to an
 * order, within a coupon's remaining usage allowance. The constructor works out that allowance,
 * resets every position, and wires reactive streams that recompute command availability and each
 * position's CanSelect whenever any SelectedCount changes. The select, add and subtract commands
 * wait briefly and then change counts on the view's dispatcher. Apply rewrites the order through
 * one edit session and reports through the aggregate's result callback; Cancel reports a
 * cancellation through the error callback. Both end by closing the hosting view, and Dispose
 * clears the list and releases every subscription and command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Routable view model shown inside the plugin's router screen; UrlPathSegment identifies it
    /// for ReactiveUI routing, and HostScreen gives access to the view that hosts it.
    /// </summary>
    public class AddedProductToOrderViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger                               _logger;
        private readonly IOperationService                     _operationService;
        private          IObservable<Boolean>                  ApplyCommandCanExecute;
        private          IObservable<Boolean>                  AddCommandCanExecute;
        private          IObservable<Boolean>                  SelectPositionCanExecute;
        /// <summary>
        /// Collects the CanSelect subscription and the commands created in the constructor, so a
        /// single Dispose call releases all of them together.
        /// </summary>
        private readonly CompositeDisposable                   _disposables = new CompositeDisposable();
        /// <summary>
        /// Called after Apply succeeds, with the names of the added products and the total count
        /// selected.
        /// </summary>
        private readonly Action<AddPositionResult>             _result;
        /// <summary>
        /// Receives exceptions caught in Apply, and the cancellation exception raised by
        /// CancelCommand.
        /// </summary>
        private readonly Action<Exception>                     _onError;
        private readonly ICredentials                          _credentials;
        /// <summary>
        /// Order being edited; Apply looks up, deletes and adds items on it through the edit
        /// session.
        /// </summary>
        private          IOrder                                _order;
        [Reactive] public ObservableCollection<PositionEntity> PositionList       { get; set; }
        [Reactive] public String                               StatusText         { get; set; }
        /// <summary>
        /// Coupon allowance still unused; the sum of all SelectedCount values is kept at or below
        /// it by the add gate and the select handler.
        /// </summary>
        [Reactive] public Int32                                AvailableUsageAmount  { get; set; }
        [Reactive] public StatusPanelState                     StatusPanelState { get; set; }
        public ReactiveCommand<PositionEntity, Unit>           SelectPositionCommand { get; set; }
        public ReactiveCommand<PositionEntity, Unit>           SubtractCountCommand { get; set; }
        public ReactiveCommand<PositionEntity, Unit>           AddCountCommand { get; set; }
        public ReactiveCommand<Unit, Unit>                     ApplyCommand          { get; set; }
        public ReactiveCommand<Unit, Unit>                     CancelCommand      { get; set; }
        public        String    UrlPathSegment { get; }      = "AddedProductToOrderViewModel";
        public        IScreen   HostScreen     { get; }
        /// <summary>
        /// Both properties resolve to null when HostScreen is not an AppRouterScreen or has no
        /// view; every Dispatcher?.Invoke then does nothing at all.
        /// </summary>
        private       Dispatcher        Dispatcher     => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        private       AppRouter         View           => (HostScreen as AppRouterScreen)?.View;

        public AddedProductToOrderViewModel(IScreen                  screen,
                                            ILogger                  logger,
                                            IOperationService        operationService,
                                            ICredentials             credentials,
                                            AddedProductAggregate aggregate)
        {
            HostScreen        = screen;
            _logger           = logger;
            _operationService = operationService;
            _order            = aggregate.Order;
            _result           = aggregate.Result;
            _credentials      = credentials;
            _onError          = aggregate.OnError;
            // Remaining allowance is total minus used, e.g. AvailableUsageAmount 5 and UsageAmount
            // 2 gives 3 items that may still be added.
            AvailableUsageAmount = aggregate.Coupon.AvailableUsageAmount - aggregate.Coupon.UsageAmount;
            // Each incoming position is reset to unselected with a count of zero before it enters
            // the list, so the dialog always starts empty.
            PositionList = new ObservableCollection<PositionEntity>(aggregate.PositionList.Select(s =>
                                                                                                  {
                                                                                                      s.IsSelected = false;
                                                                                                      s.SelectedCount = 0;

                                                                                                      return s;
                                                                                                  }));

            // Only exactly zero takes the Fail branch; any other value, negative included, shows
            // the Init message with that number.
            if (AvailableUsageAmount == 0)
            {
                StatusPanelState = StatusPanelState.Fail;
                StatusText = $"Coupon {aggregate.Coupon.Number} full usage";
            }
            else
            {
                StatusPanelState = StatusPanelState.Init;
                StatusText = $"No more than {AvailableUsageAmount} items can be added to the order";
            }




            // AutoRefreshOnObservable re-emits the whole collection whenever any item's
            // SelectedCount changes, not just when items are added or removed, so Apply is enabled
            // as soon as one count becomes positive.
            ApplyCommandCanExecute = PositionList
                                    .ToObservableChangeSet()
                                    .AutoRefreshOnObservable(x => x.WhenAnyValue(item => item.SelectedCount))
                                    .ToCollection()
                                    .Select(x => x.Any(item => item.SelectedCount > 0));


            // Add stays enabled while the total is below the allowance, e.g. counts 1 and 1 with
            // allowance 3 gives 2 < 3, enabled; after one more add the total is 3 and every add
            // button is disabled.
            AddCommandCanExecute = PositionList
                                  .ToObservableChangeSet()
                                  .AutoRefreshOnObservable(x => x.WhenAnyValue(item => item.SelectedCount))
                                  .ToCollection()
                                  .Select(x => x.Sum(i => i.SelectedCount) < AvailableUsageAmount);

            // Recomputes CanSelect for every position after any count change; the subscription
            // lives until Dispose.
            PositionList.ToObservableChangeSet()
                        .AutoRefresh(x => x.SelectedCount)
                        .ToCollection()
                        .Subscribe(list =>
                                   {
                                       var countSum = list.Sum(x => x.SelectedCount);

                                       foreach (var positionEntity in list)
                                       {
                                           // A position that already has a count stays selectable
                                           // so it can be deselected; others are selectable only
                                           // while allowance remains, e.g. allowance 3 with counts
                                           // 2 and 1 leaves only those two positions selectable.
                                           positionEntity.CanSelect =
                                               positionEntity.SelectedCount > 0
                                               || countSum < AvailableUsageAmount;
                                       }
                                   })
                        .DisposeWith(_disposables);

            // Runs Apply on the main-thread scheduler and only while ApplyCommandCanExecute last
            // emitted true.
            ApplyCommand = ReactiveCommand.CreateFromObservable(Apply,
                                                                      ApplyCommandCanExecute,
                                                                      RxApp.MainThreadScheduler)
                                          .DisposeWith(_disposables);

            SelectPositionCommand = ReactiveCommand.CreateFromObservable<PositionEntity, Unit>(SelectedPositionHandle,
                                                                                               SelectPositionCanExecute,
                                                                                               RxApp.MainThreadScheduler)
                                                   .DisposeWith(_disposables);     
            
            // Subtract has no can-execute gate; SubtractCountHandle itself keeps the count from
            // going below zero.
            SubtractCountCommand = ReactiveCommand.CreateFromObservable<PositionEntity, Unit>(SubtractCountHandle)
                                                  .DisposeWith(_disposables);
            
            AddCountCommand = ReactiveCommand.CreateFromObservable<PositionEntity, Unit>(AddCountHandle,
                                                                                         AddCommandCanExecute,
                                                                                         RxApp.MainThreadScheduler)
                                             .DisposeWith(_disposables);

            CancelCommand = ReactiveCommand.CreateFromObservable(CloseObservable)
                                           .DisposeWith(_disposables);

            // Exceptions thrown by the select, apply and cancel commands are written to the log
            // rather than surfacing to the UI.
            SelectPositionCommand.ThrownExceptions
                                 .Subscribe(CommandThrownExceptionsHandler)
                                 .DisposeWith(_disposables);

            ApplyCommand.ThrownExceptions
                        .Subscribe(CommandThrownExceptionsHandler)
                        .DisposeWith(_disposables);

            CancelCommand.ThrownExceptions
                         .Subscribe(CommandThrownExceptionsHandler)
                         .DisposeWith(_disposables);
        }

        /// <summary>
        /// The null-conditional call means nothing is logged when no logger was supplied.
        /// </summary>
        private void CommandThrownExceptionsHandler(Exception ex)
            => _logger?.Error(ex, "[{view}] failed execute command", nameof(AddedProductToOrderViewModel));

        /// <summary>
        /// Builds the order change in one edit session: sets the pricing time, removes listed items
        /// already in the order, adds each selected product with its count, submits, then reports
        /// and closes.
        /// </summary>
        private IObservable<Unit> Apply() => Observable.StartAsync(async () =>
                                                                   {
                                                                           var result = new AddPositionResult
                                                                           {
                                                                               ProductName = new List<String>()
                                                                           };

                                                                           // Pricing time is the current local day at 23:59:30,
                                                                           // e.g. run at 14:05 it becomes 23:59:30 of that same
                                                                           // day.
                                                                           var now = DateTime.Now;

                                                                           var pricingTime = new DateTime(now.Year,
                                                                                                          now.Month,
                                                                                                          now.Day,
                                                                                                          23,
                                                                                                          59,
                                                                                                          30);

                                                                           // Changes are only collected in the session; the
                                                                           // order itself is modified when SubmitChanges runs.
                                                                           var session = _operationService.CreateEditSession();

                                                                           session.ChangeOrderPricingTime(pricingTime, _order);

                                                                           try 
                                                                           {
                                                                               // Every listed position found in the order is
                                                                               // deleted, selected or not, so selected products are
                                                                               // re-added below with their new counts instead of
                                                                               // being merged with existing items.
                                                                               foreach (var entity in PositionList)
                                                                               {
                                                                                   var item = _order.Find(entity.Id);

                                                                                   if (item is not null)
                                                                                   {
                                                                                       session.DeleteOrderItem(_order, item);


                                                                                   } 
                                                                               }

                                                                               foreach (var positionEntity in PositionList.Where(x => x.SelectedCount > 0))
                                                                               {
                                                                                   var productById = _operationService.GetProductById(positionEntity.Id);

                                                                                   // A position whose product cannot be found adds
                                                                                   // nothing and contributes no name to the result.
                                                                                   if (productById is null)
                                                                                   {
                                                                                       continue;
                                                                                   }

                                                                                   // The new item goes to the order's first guest, or
                                                                                   // null when there are no guests, uses the product
                                                                                   // scale's default size if any, and has no course
                                                                                   // set.
                                                                                   var newOrderProductItemStub = session.AddOrderProductItem(amount: positionEntity.SelectedCount,
                                                                                                                                             product: productById,
                                                                                                                                             order: _order,
                                                                                                                                             guest: _order.Guests?.FirstOrDefault(),
                                                                                                                                             size: productById?.Scale?.DefaultSize,
                                                                                                                                             course: OrderItemCourse.NotSet
                                                                                   );

                                                                                   // Each new item gets the comment "refill" within the
                                                                                   // same session, which is why the returned stub is
                                                                                   // kept.
                                                                                   session.ChangeOrderItemComment("refill", _order, newOrderProductItemStub);

                                                                                   result.ProductName.Add(productById.Name);
                                                                               }

                                                                               // The total counts every listed position, including
                                                                               // any skipped above because its product lookup
                                                                               // returned null.
                                                                               result.UsageAmount = PositionList.Sum(x => x.SelectedCount);

                                                                               // SubmitChanges is called only when the session
                                                                               // reports pending changes, under the credentials
                                                                               // passed to the constructor.
                                                                               if (session.HasChanges)
                                                                               {
                                                                                   _operationService.SubmitChanges(session, _credentials);
                                                                               }

                                                                               // The result reaches the caller only if every step
                                                                               // above, the submit included, returned without
                                                                               // throwing.
                                                                               _result?.Invoke(result);
                                                                           }
                                                                           catch (Exception ex)
                                                                           {
                                                                               // The failure is logged with the order number and
                                                                               // passed to _onError; it is not rethrown, so
                                                                               // ApplyCommand.ThrownExceptions does not see it.
                                                                               _logger.Error(ex, "[{view}] failed add positions to order {num}", nameof(Apply), _order.Number);
                                                                               _onError?.Invoke(ex);
                                                                           }

                                                                           // Reached after either success or a caught failure,
                                                                           // so the dialog closes in both cases.
                                                                           Close();
                                                                   });

        /// <summary>
        /// Closes the hosting view on its UI thread.
        /// </summary>
        private void Close()
        {
            try
            {
                // Dispatcher.Invoke runs the close synchronously on the dispatcher thread; any
                // exception from closing is logged and not passed on to the caller.
                Dispatcher?.Invoke(() =>
                                   {
                                       View.Close();
                                   });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
            
        }

        /// <summary>
        /// Cancel reports a CancelOperationException through the error callback before closing, so
        /// the caller can tell a user cancel apart from a completed apply.
        /// </summary>
        private IObservable<Unit> CloseObservable() => Observable.StartAsync(async () =>
                                                                             {
                                                                                     _onError.Invoke(new CancelOperationException("User select cancelled operation"));
                                                                                     Close();
                                                                             },
                                                                             RxApp.MainThreadScheduler);

        /// <summary>
        /// Waits 150 ms, then increments the count on the dispatcher and marks the position
        /// selected; the upper limit is enforced only through AddCommandCanExecute.
        /// </summary>
        private IObservable<Unit> AddCountHandle(PositionEntity positionEntity) => Observable.StartAsync(async () =>
                                                                                                        {
                                                                                                                await Task.Delay(150);
                                                                                                                Dispatcher?.Invoke(() =>
                                                                                                                                   {
                                                                                                                                       positionEntity.SelectedCount++;
                                                                                                                                       positionEntity.IsSelected = true;
                                                                                                                                   });
                                                                                                        },
                                                                                                        RxApp.MainThreadScheduler);
        
        /// <summary>
        /// Waits 150 ms, then decrements on the dispatcher; the count never drops below zero, and
        /// reaching zero clears IsSelected.
        /// </summary>
        private IObservable<Unit> SubtractCountHandle(PositionEntity positionEntity) => Observable.StartAsync(async () =>
                                                                                                        {
                                                                                                                await Task.Delay(150);
                                                                                                                Dispatcher?.Invoke(() =>
                                                                                                                                   {
                                                                                                                                       // At zero the decrement is skipped, but the check
                                                                                                                                       // below still clears IsSelected.
                                                                                                                                       if (positionEntity.SelectedCount > 0)
                                                                                                                                           positionEntity.SelectedCount--;
                                                                                                                                       if (positionEntity.SelectedCount == 0)
                                                                                                                                       {
                                                                                                                                           positionEntity.IsSelected = false;
                                                                                                                                       }
                                                                                                                                   });
                                                                                                        },
                                                                                                        RxApp.MainThreadScheduler);

        /// <summary>
        /// Toggles a position: selecting it gives it all the remaining allowance, deselecting it
        /// sets its count back to zero.
        /// </summary>
        private IObservable<Unit> SelectedPositionHandle(PositionEntity positionEntity) => Observable.StartAsync(async () =>
                                                                                                                  {
                                                                                                                          await Task.Delay(150);
                                                                                                                          Dispatcher?.Invoke(() =>
                                                                                                                                             {
                                                                                                                                                 positionEntity.IsSelected = !positionEntity.IsSelected;

                                                                                                                                                 if (positionEntity.IsSelected)
                                                                                                                                                 {
                                                                                                                                                     // The remaining allowance is taken from the sum of
                                                                                                                                                     // all counts, this position's included, e.g.
                                                                                                                                                     // allowance 3 with another position at 1 and this
                                                                                                                                                     // one at 0 gives 3 - 1 = 2.
                                                                                                                                                     positionEntity
                                                                                                                                                         .SelectedCount =
                                                                                                                                                         AvailableUsageAmount
                                                                                                                                                         - PositionList.Sum(x => x.SelectedCount);
                                                                                                                                                 }
                                                                                                                                                 else
                                                                                                                                                 {
                                                                                                                                                     positionEntity.SelectedCount = 0;
                                                                                                                                                 }
                                                                                                                                             });
                                                                                                                          // Logs the entity after the dispatcher call has
                                                                                                                          // returned, so the logged state includes the new
                                                                                                                          // selection and count.
                                                                                                                          _logger.Information("[{method}] {@e}",
                                                                                                                                             nameof(SelectedPositionHandle),
                                                                                                                                             positionEntity);
                                                                                                                  },
                                                                                                                  RxApp.MainThreadScheduler);

        /// <summary>
        /// Clears the list on the dispatcher thread, then disposes all subscriptions and commands
        /// held in _disposables.
        /// </summary>
        public void Dispose()
        {
            Dispatcher?.Invoke(() =>
                               {
                                   // Clearing emits one last change through the still-active
                                   // streams before _disposables tears them down.
                                   PositionList.Clear();
                               });
            _disposables.Dispose();
        }
    }
}
