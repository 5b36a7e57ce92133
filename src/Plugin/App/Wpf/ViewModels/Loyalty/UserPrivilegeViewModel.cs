/*
 * Loads the privileges of the customer linked to the current order and exposes them as a bindable
 * list. The constructor wraps LoadPrivilegeObservable in a reactive command and binds its output
 * to PrivilegeItems, so each run of the command replaces the list. LoadPrivilege reads both the
 * customer's phone and card from the order and queries privileges by card when one is present,
 * otherwise by phone. The query runs inside a task started by Task.Factory.StartNew, and its
 * result is delivered on the main thread scheduler. Command errors are logged only after
 * InitSubscriptions has been called, and Dispatcher requires an AppRouterScreen host.
 */
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Threading;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Вью-модель для истории привилегий по карте.
    /// </summary>
    public class UserPrivilegeViewModel : ReactiveObject, IRoutableViewModel
    {
        #region Fields

        private readonly ILogger _logger;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrder _order;

        /// <summary>
        /// Last value emitted by LoadPrivilegeCommand; PrivilegeItems is null until the first load
        /// completes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IEnumerable<UserPrivilegeItem>> _privilegeItems;

        #endregion

        /// <inheritdoc />
        public UserPrivilegeViewModel(
            ILogger logger,
            IOrderUserService orderUserService,
            ISailPlayUserService sailPlayUserService,
            IOrder order,
            IScreen screen)
        {

            _logger = logger;
            _orderUserService = orderUserService;
            _sailPlayUserService = sailPlayUserService;
            _order = order;
            HostScreen = screen;
            LoadPrivilegeCommand = ReactiveCommand.CreateFromObservable<IEnumerable<UserPrivilegeItem>>(LoadPrivilegeObservable);
            _privilegeItems = LoadPrivilegeCommand.ToProperty(this, x => x.PrivilegeItems);
        }

        /// <summary>
        /// Инициализация подписок для окна.
        /// </summary>
        /// <param name="disposables"></param>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            // The subscription ends when the given CompositeDisposable is disposed.
            LoadPrivilegeCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);
        }

        /// <inheritdoc />
        public string UrlPathSegment => "OrdersHistoryView";

        /// <inheritdoc />
        public IScreen HostScreen { get; }

        /// <inheritdoc />
        public Dispatcher Dispatcher => ((AppRouterScreen)HostScreen).View.Dispatcher;

        /// <summary>
        /// Список привилегий пользователя.
        /// </summary>
        public IEnumerable<UserPrivilegeItem> PrivilegeItems => _privilegeItems.Value;

        /// <summary>
        /// Команда для загрузки привилегий.
        /// </summary>
        public ReactiveCommand<Unit, IEnumerable<UserPrivilegeItem>> LoadPrivilegeCommand { get; }

        /// <summary>
        /// Загрузка списка привилегий пользователя.
        /// </summary>
        /// <returns>Привилегии</returns>
        public IEnumerable<UserPrivilegeItem> LoadPrivilege()
        {
            try
            {
                // Both values are fetched before the choice below, so a failure in either call
                // ends in the catch block even if the other value would have been enough.
                var userPhone = _orderUserService.GetUserPhone(_order);
                var userCard = _orderUserService.GetUserCard(_order);

                // The card takes precedence: with a null or empty card the lookup goes by phone,
                // otherwise by card even when a phone is known. Example: card "" means a lookup by
                // phone.
                return string.IsNullOrEmpty(userCard) ? _sailPlayUserService.GetUserPrivilegesByPhone(userPhone) : _sailPlayUserService.GetUserPrivileges(userCard);
            }
            catch (Exception e)
            {
                // Any failure is logged and an empty sequence is returned, so the command
                // completes and the list shows empty.
                _logger.Error(e, e.Message);
                return Enumerable.Empty<UserPrivilegeItem>();
            }
        }

        /// <summary>
        /// Загрузка списка привилегий.
        /// </summary>
        /// <returns>Задача на получение списка привилегий</returns>
        public IObservable<IEnumerable<UserPrivilegeItem>> LoadPrivilegeObservable()
        {
            // The scheduler argument delivers the result on RxApp.MainThreadScheduler, so
            // PrivilegeItems updates on the UI thread.
            return System.Reactive.Linq.Observable.StartAsync(() => System.Threading.Tasks.Task.Factory.StartNew(LoadPrivilege), RxApp.MainThreadScheduler);
        }
    }
}
