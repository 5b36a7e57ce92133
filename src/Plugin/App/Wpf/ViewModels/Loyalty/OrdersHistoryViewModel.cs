/*
 * Loads the order history of the customer linked to the current order and exposes it as a bindable
 * list. The constructor wraps LoadHistoryObservable in a reactive command and binds its output to
 * HistoryItems, so the list changes each time the command runs. LoadHistory resolves the customer
 * from the order and asks the user service for the history inside a task started by
 * Task.Factory.StartNew, and the result is delivered on the main thread scheduler. Command errors
 * are logged only after InitSubscriptions has been called with the view's disposables, and
 * Dispatcher requires the host screen to be an AppRouterScreen.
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
    /// Вью-модель для списка чеков.
    /// </summary>
    public class OrdersHistoryViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly ILogger _logger;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrder _order;
        /// <summary>
        /// Holds the last value emitted by LoadHistoryCommand; until the command first completes,
        /// HistoryItems is null.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IEnumerable<OrderHistoryRow>> _historyItems;

        /// <inheritdoc />
        public OrdersHistoryViewModel(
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
            LoadHistoryCommand = ReactiveCommand.CreateFromObservable<IEnumerable<OrderHistoryRow>>(LoadHistoryObservable);
            _historyItems = LoadHistoryCommand.ToProperty(this, x => x.HistoryItems);
        }
        /// <summary>
        /// Инициализация подписок для окна.
        /// </summary>
        /// <param name="disposables"></param>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            // The subscription ends when the given CompositeDisposable is disposed.
            LoadHistoryCommand.ThrownExceptions.Subscribe(ex =>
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
        /// Список операций пользователя.
        /// </summary>
        public IEnumerable<OrderHistoryRow> HistoryItems => _historyItems.Value;

        /// <summary>
        /// Команда для загрузки операций.
        /// </summary>
        public ReactiveCommand<Unit, IEnumerable<OrderHistoryRow>> LoadHistoryCommand { get; }

        /// <summary>
        /// Загрузка списка операций пользователя.
        /// </summary>
        /// <returns>Операции</returns>
        public IEnumerable<OrderHistoryRow> LoadHistory()
        {
            try
            {
                // Any exception from resolving the user or fetching the history is logged and
                // turned into an empty sequence, so the command still completes and the list shows
                // empty instead of faulting.
                var userData = _orderUserService.GetUserData(_order);
                return _sailPlayUserService.GetOrdersHistory(userData);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return Enumerable.Empty<OrderHistoryRow>();
            }
        }

        /// <summary>
        /// Загрузка списка покупок по карте.
        /// </summary>
        /// <returns>Задача на получение списка покупок</returns>
        public IObservable<IEnumerable<OrderHistoryRow>> LoadHistoryObservable()
        {
            // The scheduler argument makes the result arrive on RxApp.MainThreadScheduler, so the
            // bound property updates on the UI thread.
            return System.Reactive.Linq.Observable.StartAsync(() => System.Threading.Tasks.Task.Factory.StartNew(LoadHistory), RxApp.MainThreadScheduler);
        }
    }
}
