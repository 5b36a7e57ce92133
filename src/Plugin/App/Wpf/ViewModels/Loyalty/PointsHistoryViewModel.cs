/*
 * Loads the points accrual history of the customer linked to the current order and exposes it as a
 * bindable list. A reactive command built from LoadHistoryObservable feeds HistoryItems through an
 * ObservableAsPropertyHelper, so each run of the command replaces the list. LoadHistory first
 * resolves the customer data from the order and then asks the user service for the points history.
 * It runs inside a task started by Task.Factory.StartNew, and the result is delivered on the main
 * thread scheduler. InitSubscriptions must be called with the view's disposables to have command
 * errors logged. Dispatcher casts the host screen to AppRouterScreen and throws for any other
 * IScreen.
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
    /// ВьюМдель для истории начислений.
    /// </summary>
    public class PointsHistoryViewModel : ReactiveObject, IRoutableViewModel
    {
        #region Fields

        private readonly ILogger _logger;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrder _order;

        /// <summary>
        /// Last value emitted by LoadHistoryCommand; HistoryItems is null until the first load
        /// completes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IEnumerable<PointsHistoryRow>> _historyItems;

        #endregion

        /// <inheritdoc />
        public PointsHistoryViewModel(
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
            LoadHistoryCommand = ReactiveCommand.CreateFromObservable<IEnumerable<PointsHistoryRow>>(LoadHistoryObservable);
            _historyItems = LoadHistoryCommand.ToProperty(this, x => x.HistoryItems);
        }
        /// <inheritdoc />
        public Dispatcher Dispatcher => ((AppRouterScreen)HostScreen).View.Dispatcher;

        /// <inheritdoc />
        public string UrlPathSegment => "PointsHistoryView";

        /// <inheritdoc />
        public IScreen HostScreen
        {
            get;
        }

        /// <summary>
        /// Список операций пользователя.
        /// </summary>
        public IEnumerable<PointsHistoryRow> HistoryItems => _historyItems.Value;

        /// <summary>
        /// Команда для загрузки операций.
        /// </summary>
        public ReactiveCommand<Unit, IEnumerable<PointsHistoryRow>> LoadHistoryCommand { get; }

        #region Methods

        /// <summary>
        /// Инициализация подписок для окна.
        /// </summary>
        /// <param name="disposables"></param>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            // Logs errors the command reports; the subscription lives until the passed disposables
            // are disposed.
            LoadHistoryCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex,  ex.Message);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Загрузка списка операций пользователя.
        /// </summary>
        /// <returns>Операции</returns>
        public IEnumerable<PointsHistoryRow> LoadHistory()
        {
            try
            {
                // If either call throws, the error is logged and an empty sequence is returned, so
                // a failed load leaves an empty list instead of a faulted command.
                var userData = _orderUserService.GetUserData(_order);
                return _sailPlayUserService.GetPointsHistory(userData);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                return Enumerable.Empty<PointsHistoryRow>();
            }
        }

        /// <summary>
        /// Загрузка истории начислений.
        /// </summary>
        /// <returns>Задача на получение истории начислений</returns>
        public IObservable<IEnumerable<PointsHistoryRow>> LoadHistoryObservable()
        {
            // The result notification is scheduled on RxApp.MainThreadScheduler, so HistoryItems
            // changes on the UI thread.
            return System.Reactive.Linq.Observable.StartAsync(() => System.Threading.Tasks.Task.Factory.StartNew(LoadHistory), RxApp.MainThreadScheduler);
        }
        #endregion
    }
}
