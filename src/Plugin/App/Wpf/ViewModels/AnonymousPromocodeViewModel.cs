/*
 * Runs the screen where a cashier types or scans a promocode for an order and applies it. The
 * constructor resolves services, reads the plugin config and builds the commands, then starts
 * LoadCommand under a token that cancels after 30 seconds. Load subscribes to barcode scans and
 * command errors, collecting the subscriptions in _disposables, and fills the entered and applied
 * codes from the order. Each command runs its synchronous method on a Task.Factory.StartNew task
 * and sets bound properties through the view's Dispatcher. Leaving through Close, Back or a scan
 * that another service handles disposes _disposables, so later scans no longer reach this screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autofac;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using StatusPanelState = Plugin.Sdk.Wpf.Controls.StatusPanelState;
using Plugin.App.Interfaces;
using Plugin.App.Wpf.Views;
using ReactiveUI.Fody.Helpers;
using Plugin.App.Models;
using System.Reactive.Disposables;
using Plugin.App.Extensions;
using Resto.Front.Api.Exceptions;
using System.Runtime.Remoting;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.App.Enums;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Модель представления для ввода анонимного промокода
    /// </summary>
    public class AnonymousPromocodeViewModel : ReactiveObject, IRoutableViewModel, IScreen
    {
        #region Properties

        /// <summary>
        /// Логгер
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Сервис промокодов заказа
        /// </summary>
        private readonly IOrderPromocodeService _promocodeService;

        /// <summary>
        /// Сервис операций
        /// </summary>
        private readonly IOperationService _operationService;

        /// <summary>
        /// Used by Back to open the action choice dialog when this screen was opened without one
        /// before it.
        /// </summary>
        private readonly IViewService _viewService;

        /// <summary>
        /// Сервис быстрых QR-кодов
        /// </summary>
        private readonly IQuickCheckinService _quickCheckinService;

        /// <summary>
        /// Сервис Toppen
        /// </summary>
        private readonly IToppenCheckinService _toppenCheckinService;

        /// <summary>
        /// Сервис для отображения внутренних диалоговых окон
        /// </summary>
        private readonly IDialogNotifyService _notifyService;

        /// <summary>
        /// Заказ
        /// </summary>
        private readonly IOrder _order;

        /// <summary>
        /// Параметры для открытия окон
        /// </summary>
        private readonly WindowOptions _windowOptions;

        /// <summary>
        /// Конфигурация плагина
        /// </summary>
        private readonly SailPlayPluginConfig _config;

        /// <summary>
        /// Токен отмены
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        /// <summary>
        /// Агрегатор для отписки
        /// </summary>
        private CompositeDisposable _disposables;

        /// <summary>
        /// Промокод
        /// </summary>
        [Reactive]
        public string EnteredPromocode { get; set; }

        /// <summary>
        /// Применённые промокоды
        /// </summary>
        [Reactive]
        public List<string> AppliedPromocodes { get; set; }

        /// <summary>
        /// Текст статуса промокода
        /// </summary>
        [Reactive]
        public string PromoCodeStatusText { get; set; }

        /// <summary>
        /// Состояние статусной панели для промокода
        /// </summary>
        [Reactive]
        public StatusPanelState PromocodeState { get; set; }

        /// <summary>
        /// Taken from the host view, so it is null if HostScreen is not an AppRouterScreen or has
        /// no view. Load and OnScan then skip their UI updates because they use a null-conditional
        /// call.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View?.Dispatcher;

        /// <summary>
        /// Segment that ReactiveUI routing uses to identify this view model in the navigation
        /// stack.
        /// </summary>
        public string UrlPathSegment { get; } = nameof(AnonymousPromocodeViewModel);

        /// <summary>
        /// Router screen passed to the constructor; every navigation in this class goes through its
        /// Router.
        /// </summary>
        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        /// <summary>
        /// Started once from the constructor; subscribes to scans and loads the current promocodes.
        /// </summary>
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }

        /// <summary>
        /// Closes the host window through Close and CloseInternal.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ContinueCommand { get; }

        /// <summary>
        /// Enabled only while the host navigation stack has at least one entry.
        /// </summary>
        public ReactiveCommand<Unit, Unit> BackCommand { get; }

        /// <summary>
        /// Enabled by CanApplyPromocodeObservable; checks the entered code and adds it to the
        /// order.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ApplyPromocodeCommand { get; }

        /// <summary>
        /// Emits true when HostScreen.Router.NavigationStack.Count is above zero, for example 1
        /// gives true and 0 gives false.
        /// </summary>
        private IObservable<bool> CanBackObservable { get; }

        /// <summary>
        /// Recomputed from AppliedPromocodes and EnteredPromocode through CanApplyPromocode.
        /// </summary>
        private IObservable<bool> CanApplyPromocodeObservable { get; }

        /// <summary>
        /// Required by IScreen. Navigation here uses HostScreen.Router, not this instance.
        /// </summary>
        public RoutingState Router { get; } = new RoutingState();

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="scope">Скоуп видимости объектов</param>
        /// <param name="operationService">Сервис Front</param>
        /// <param name="viewManager">View менеджер iiko</param>
        /// <param name="order">Заказ</param>
        /// <param name="screen">Роутер</param>
        /// <param name="configurationService">Сервис конфигурации плагина</param>
        /// <param name="windowOptions">Параметры для открытия окон</param>
        public AnonymousPromocodeViewModel(ILifetimeScope scope,
            IOperationService operationService,
            IViewManager viewManager,
            IOrder order,
            IScreen screen,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            WindowOptions windowOptions = default)
        {
            // Инициализация конкретных классов

            _logger = scope.Resolve<ILogger>();

            // Scoped services come from the lifetime scope; the operation service, view manager,
            // order and screen are supplied by the caller.
            _promocodeService = scope.Resolve<IOrderPromocodeService>();

            _operationService = operationService;

            _viewService = scope.Resolve<IViewService>();

            _quickCheckinService = scope.Resolve<IQuickCheckinService>();

            _toppenCheckinService = scope.Resolve<IToppenCheckinService>();

            _notifyService = scope.Resolve<IDialogNotifyService>();

            // windowOptions decides in Back whether going back opens the action choice dialog or
            // pops the stack.
            _order = order; _windowOptions = windowOptions;

            ViewManager = viewManager;

            HostScreen = screen;


            // Конфигурация плагина

            _config = configurationService.Get();


            // Наблюдаемые параметры

            CanBackObservable = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count)
                .Select(count => count > 0);

            // Re-evaluated only when AppliedPromocodes or EnteredPromocode changes. Order status
            // is read inside CanApplyPromocode at that moment, so a status change alone does not
            // refresh the result.
            CanApplyPromocodeObservable = this.WhenAnyValue(x => x.AppliedPromocodes, x => x.EnteredPromocode,
                CanApplyPromocode);


            // Создание комманд

            LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);

            // Continue has no can-execute condition.
            ContinueCommand = ReactiveCommand.CreateFromObservable(CloseObservable);

            // Commands are created before LoadCommand runs, because Load subscribes to their
            // ThrownExceptions.
            BackCommand = ReactiveCommand.CreateFromObservable(BackObservable, CanBackObservable);

            ApplyPromocodeCommand = ReactiveCommand.CreateFromObservable(ApplyPromocodeObservable,
                CanApplyPromocodeObservable);

            // Запуск инициализации

            LoadCommand.Execute().RunAsync(_tokenSource.Token);
        }

        #endregion

        #region Events

        /// <summary>
        /// Handles a scanned value after UseScanRule has been applied. The Toppen service is tried
        /// first; only if it declines is the quick check-in service tried.
        /// </summary>
        private void OnScan(string value)
        {
            // The scan subscription lives until _disposables is disposed, so scans that arrive
            // while another view model is current are ignored here.
            if (!ReferenceEquals(HostScreen.Router.GetCurrentViewModel(), this))
                return;

            try
            {
                // Both services navigate, so the call runs on the UI thread. If Dispatcher is
                // null, nothing happens.
                Dispatcher?.Invoke(() =>
                {
                    if (_toppenCheckinService.TryHandleAndNavigate(
                        value, _order, ViewManager, _operationService, HostScreen))
                    {
                        // The scan moved the user to another screen, so this screen's
                        // subscriptions are released and later scans are not handled twice.
                        _disposables?.Dispose();

                        return;
                    }
                        
                    // Same as the Toppen branch, but with the extra false argument; subscriptions
                    // are dropped only when this service handles the value.
                    if (_quickCheckinService.TryHandleAndNavigate(
                        value, _order, ViewManager, _operationService, HostScreen, false))
                        _disposables?.Dispose();
                });
            }
            catch (Exception ex)
            {
                // Errors from either service or from the dispatcher call are logged and not
                // rethrown to the barcode stream.
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Обработчик исключения из команды
        /// </summary>
        /// <param name="ex">Исключение</param>
        private void CommandThrownExceptionsHandler(Exception ex)
        {
            // Logs any exception a command surfaces through ThrownExceptions.
            _logger?.Error(ex, ex.Message);
        }

        #endregion Events

        #region Methods

        #region Load

        /// <summary>
        /// Синхронный метод для загрузки
        /// </summary>
        private void Load()
        {
            try
            {
                // Scans pass through only when they are non-empty and longer than two characters:
                // "AB" is dropped and "ABC" is kept. The value is then rewritten by UseScanRule
                // with the plugin config before OnScan sees it.
                _disposables = new CompositeDisposable
                {
                    (_notifyService.BarcodeScanned
                        .Where(q => !string.IsNullOrEmpty(q) && q.Count() > 2))
                    .Subscribe(s => { OnScan(s.UseScanRule(_config)); }),

                    LoadCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler),

                    ContinueCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler),

                    BackCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler),

                    ApplyPromocodeCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                };

                // Shows a wait message on the front progress bar while loading runs.
                ViewManager.ChangeProgressBarMessage("Подождите пожалуйста");

                // An order in Bill status has a printed pre-check. The status text asks to cancel
                // it, and CanApplyPromocode returns false for such orders.
                if (_order.Status.Equals(OrderStatus.Bill))
                    PromoCodeStatusText = "Для добавления промокода снимите пречек";

                // These properties are bound to the view, so they are set on its dispatcher
                // thread.
                Dispatcher?.Invoke(() =>
                {
                    // Pre-fills the input with the order's last promocode; setting it also
                    // triggers CanApplyPromocodeObservable.
                    EnteredPromocode = _promocodeService.GetLastPromocode(_order);
                    AppliedPromocodes = _promocodeService.GetPromocodes(_order);
                });
            }
            catch (Exception ex)
            {
                // Load catches every error here, so LoadCommand itself does not fault.
                _logger.Error(ex, ex.Message);
            }
            finally
            {
                // Runs whether or not loading succeeded, passing the subscriptions and logger to
                // the helper.
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста", _disposables, _logger);
            }
        }

        /// <summary>
        /// Асинхронный метод для загрузки
        /// </summary>
        /// <returns></returns>
        private IObservable<Unit> LoadObservable()
        {
            // Load runs on a thread-pool task; the command's result is observed on
            // RxApp.MainThreadScheduler.
            return Observable.StartAsync(() => Task.Factory.StartNew(Load), RxApp.MainThreadScheduler);
        }

        #endregion Load

        #region Close

        /// <summary>
        /// Синхронный метод для закрытия окна ввода/скана промокода
        /// </summary>
        private void Close()
        {
            try
            {
                // Subscriptions are released before the window closes, so no scan is handled by a
                // closing screen.
                _disposables?.Dispose();

                // Closing touches the view, so CloseInternal runs on the dispatcher thread.
                Dispatcher.Invoke(CloseInternal);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Асинхронный метод для закрытия окна ввода/скана промокода
        /// </summary>
        /// <returns></returns>
        private IObservable<Unit> CloseObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);
        }

        #endregion Close

        #region Back

        /// <summary>
        /// Синхронный метод для возврата на предыдущую страницу
        /// </summary>
        private void Back()
        {
            try
            {
                // Disposed before navigating so this screen stops reacting to scans once it is
                // left.
                _disposables?.Dispose();

                Dispatcher.Invoke(() =>
                {
                    // With OpenKind.WithoutActionChoice there is no action choice page behind this
                    // one, so it is opened directly instead of going back.
                    if (_windowOptions.OpenKind == OpenKind.WithoutActionChoice)
                    {
                        _viewService.NavigateToActionChoiceDialog(HostScreen, ViewManager, _operationService, 
                            _order, default);
                        return;
                    }

                    // Otherwise the previous entry of the host navigation stack is shown.
                    HostScreen.Router.NavigateBack.Execute().RunAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Асинхронный метод для возврата на предыдущую страницу
        /// </summary>
        /// <returns></returns>
        private IObservable<Unit> BackObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Back), RxApp.MainThreadScheduler);
        }

        #endregion Back

        #region ApplyPromocode

        /// <summary>
        /// Синхронный метод для применения промокода к заказу
        /// </summary>
        private void ApplyPromocode()
        {
            try
            {
                // The code is checked by the service before anything is written to the order.
                var promocodeStatus = _promocodeService.CheckPromocode(EnteredPromocode);

                switch (promocodeStatus)
                {
                    case PromocodeStatus.Ok:
                        // The order is fetched again by id and passed to AddPromocode, while the
                        // applied list below is read from the stored _order.
                        var order = _operationService.GetOrderById(_order.Id);

                        _promocodeService.AddPromocode(order, EnteredPromocode);

                        // Refreshing AppliedPromocodes also re-evaluates CanApplyPromocode, which
                        // disables the command for the code just added.
                        Dispatcher.Invoke(() =>
                        {
                            AppliedPromocodes = _promocodeService.GetPromocodes(_order);

                            PromoCodeStatusText = "Промокод был добавлен";

                            PromocodeState = StatusPanelState.Success;
                        });

                        // PromoCodeStatusText is read after Invoke returns, so the warning carries
                        // the text set just above.
                        _operationService.AddWarningMessage(PromoCodeStatusText);
                        break;
                    // Each failure branch sets error text and Error state and sends the same text
                    // as a warning.
                    case PromocodeStatus.NotFound:
                        Dispatcher.Invoke(() =>
                        {
                            PromoCodeStatusText = "Промокод не был найден";

                            PromocodeState = StatusPanelState.Error;
                        });

                        _operationService.AddWarningMessage(PromoCodeStatusText);
                        break;
                    case PromocodeStatus.NotAvailable:
                        Dispatcher.Invoke(() =>
                        {
                            PromoCodeStatusText = "Промокод не доступен";

                            PromocodeState = StatusPanelState.Error;
                        });

                        _operationService.AddWarningMessage(PromoCodeStatusText);
                        break;
                    // Any other status from CheckPromocode is shown as a generic "not added"
                    // error.
                    default:
                        Dispatcher.Invoke(() =>
                        {
                            PromoCodeStatusText = "Промокод не был добавлен";

                            PromocodeState = StatusPanelState.Error;
                        });

                        _operationService.AddWarningMessage(PromoCodeStatusText);
                        break;
                }
            }
            catch (RemotingException) { }
            catch (Exception ex)
            {
                // Exceptions other than RemotingException are logged; the RemotingException case
                // above is swallowed without logging.
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Асинхронный метод для применения промокода к заказу
        /// </summary>
        /// <returns></returns>
        public IObservable<Unit> ApplyPromocodeObservable()
        {
            // Public, unlike the other observable factories; it follows the same pattern and runs
            // ApplyPromocode on a task.
            return Observable.StartAsync(() => Task.Factory.StartNew(ApplyPromocode), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Можно ли применить промокод
        /// </summary>
        /// <returns>Статус</returns>
        private bool CanApplyPromocode(List<string> appliedPromocodes, string promocode)
        {
            // Blank or whitespace input cannot be applied.
            if (string.IsNullOrWhiteSpace(promocode))
                return false;

            // Orders in Bill status are blocked, matching the text Load shows.
            if (_order.Status.Equals(OrderStatus.Bill))
                return false;

            // The entered code is upper-cased before lookup: "abc" with an applied list of ["ABC"]
            // gives false. A null list gives null != true, which is true, so the code can be
            // applied.
            return appliedPromocodes?.Contains(promocode.ToUpper()) != true;
        }

        #endregion ApplyPromocode

        /// <summary>
        /// Disposes the first ActionChoiceViewModel found in the host stack, then closes the host
        /// window if the host is an AppRouterScreen.
        /// </summary>
        private void CloseInternal()
        {
            (HostScreen.Router.NavigationStack.FirstOrDefault(item => item is ActionChoiceViewModel) as ActionChoiceViewModel)?
                .Dispose();

            (HostScreen as AppRouterScreen)?.View.Close();
        }

        #endregion Methods
    }
}
