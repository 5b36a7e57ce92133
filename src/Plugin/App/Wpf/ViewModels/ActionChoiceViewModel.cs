/*
 * Runs the loyalty action-choice screen of a routed WPF window for one order. Six commands either
 * navigate to the checkin, registration, new-card and anonymous-promocode screens or close the
 * window. While this view model is the router's current one, scanned barcodes go to OnScan. The
 * constructor resolves its services from the Autofac scope, reads the remote plugin config and
 * keeps it current through a throttled subscription, and sends every command failure to the
 * logger. Each command body runs on a pool task that hands its work back to the window's
 * dispatcher. The long-lived subscriptions live in _disposables and the scan subscription is held
 * on its own; Dispose releases both.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autofac;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using Plugin.App.Services.SailPlay;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Routable view model with the path segment ActionChoiceView. It owns subscriptions that must
    /// be released through Dispose, which ToPay and Close also call.
    /// </summary>
    public class
        ActionChoiceViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IViewService _viewService;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IOperationService _operationService;
        private readonly IViewManager _viewManager;
        private readonly IOrder _order;
        private readonly Action<Exception> _onError;
        private readonly IValidateService _validateService;
        private readonly IDialogNotifyService _notifyService;
        private readonly IToppenCheckinService _toppenCheckinService;
        private readonly IQuickCheckinService _quickCheckinService;

        private const string DefaultStatusMessage =
            "Выберите действие для использования возможностей программы лояльности";

        /// <summary>
        /// Format string whose {0} placeholder receives the scanned value in the last fallback
        /// branch of OnScan.
        /// </summary>
        private const string ErrorStatusMessage = "Гость с номером {0} не найден";

        /// <summary>
        /// Not readonly: the config-change subscription replaces it, and each scan reads it when
        /// the scan rule is applied.
        /// </summary>
        private SailPlayPluginConfig _config;
        [Reactive] public string StatusMessage { get; set; }
        [Reactive] public StatusPanelState PanelState { get; set; }
        
        /// <summary>
        /// Mirrors the config flag. It is set once from the initial config and again after every
        /// throttled config change.
        /// </summary>
        [Reactive] public bool RegistrationEnabled { get; set; }
        private readonly CompositeDisposable _disposables;
        /// <summary>
        /// Kept outside _disposables so it can be disposed and recreated each time the router
        /// returns here. Without the dispose-before-replace step, every return would add another
        /// subscription and each scan would be handled several times.
        /// </summary>
        private IDisposable _subscriptionToScan;

        public ActionChoiceViewModel(ILifetimeScope scope, IOperationService operationService, IViewManager viewManager,
            IOrder order, Action<Exception> onError,
            IScreen screen)
        {
            // Created first because every subscription below is attached to it.
            _disposables = new CompositeDisposable();

            StatusMessage = DefaultStatusMessage;
            _logger = scope.Resolve<ILogger>();
            _viewService = scope.Resolve<IViewService>();
            _orderUserService = scope.Resolve<IOrderUserService>();
            _promocodeService = scope.Resolve<IOrderPromocodeService>();
            _operationService = operationService;
            _viewManager = viewManager;
            _sailPlayUserService = scope.Resolve<ISailPlayUserService>();
            _validateService = scope.Resolve<IValidateService>();
            _order = order;
            _onError = onError;
            _notifyService = scope.Resolve<IDialogNotifyService>();
            _toppenCheckinService = scope.Resolve<IToppenCheckinService>();
            _quickCheckinService = scope.Resolve<IQuickCheckinService>();

            var configurationService = scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            // Initial snapshot, used until the first non-null Changed value arrives.
            _config = configurationService.Get();
            HostScreen = screen;

            // Each execution calls the factory again, so every run starts a new task.
            // ReactiveCommand also reports itself as not executable while a run is still in
            // progress.
            GuestCheckinCommand = ReactiveCommand.CreateFromObservable(() => GuestCheckinObservable());
            GuestRegistrationCommand = ReactiveCommand.CreateFromObservable(() => GuestRegistrationObservable());
            IssueGuestCardCommand = ReactiveCommand.CreateFromObservable(() => IssueGuestCardObservable());
            AnonymousPromoCodeCommand = ReactiveCommand.CreateFromObservable(() => AnonymousPromoCodeObservable());
            ToPayCommand = ReactiveCommand.CreateFromObservable(() => ToPayObservable());
            CloseCommand = ReactiveCommand.CreateFromObservable(() => CloseObservable());

            RegistrationEnabled = _config.RegistrationEnabled;
            // Null configs are dropped, and a burst of changes less than 500 ms apart applies only
            // its last value.
            configurationService.Changed.WhereNotNull()
                .Throttle(500.Milliseconds())
                .Subscribe(conf =>
                {
                    _config = conf;
                    RegistrationEnabled = conf.RegistrationEnabled;
                })
                .DisposeWith(_disposables);

            // CurrentViewModel emits on every navigation. When this view model becomes current,
            // any old scan subscription is swapped for a fresh one. When another view model is
            // current, the subscription is disposed and scans are ignored until this one returns.
            // Null or empty scan strings are filtered out before the config-dependent scan rule
            // runs.
            HostScreen.Router.CurrentViewModel.WhereNotNull()
                .Subscribe(route =>
                {
                    if (route is ActionChoiceViewModel)
                    {
                        _subscriptionToScan?.Dispose();
                        _subscriptionToScan = _notifyService.BarcodeScanned
                            .Where(q => !string.IsNullOrEmpty(q))
                            .Subscribe(s => { OnScan(s.UseScanRule(_config)); });
                    }
                    else
                    {
                        _subscriptionToScan?.Dispose();
                    }
                })
                .DisposeWith(_disposables);

                  // Observing ThrownExceptions keeps command failures away from RxApp's default
                  // exception handler, so they are only logged.
                  GuestCheckinCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                 .DisposeWith(_disposables);
                  GuestRegistrationCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                                   .DisposeWith(_disposables);
                  IssueGuestCardCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                                   .DisposeWith(_disposables);
                 AnonymousPromoCodeCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                                  .DisposeWith(_disposables);
                  ToPayCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                                  .DisposeWith(_disposables);
                 CloseCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                                  .DisposeWith(_disposables);
        }

        private void CommandThrownExceptionsHandler(Exception ex)
        {
             _logger?.Error(ex, ex.Message);
        }

        /// <summary>
        /// Null when the host screen is not an AppRouterScreen. In that case every
        /// Dispatcher?.Invoke below skips its work and the command does nothing.
        /// </summary>
        private System.Windows.Threading.Dispatcher Dispatcher =>
            (HostScreen as AppRouterScreen)?.View.Dispatcher;
        public string UrlPathSegment => "ActionChoiceView";
        public IScreen HostScreen { get; }
        public ReactiveCommand<Unit, Unit> GuestCheckinCommand { get; }
        public ReactiveCommand<Unit, Unit> GuestRegistrationCommand { get; }
        public ReactiveCommand<Unit, Unit> IssueGuestCardCommand { get; }
        public ReactiveCommand<Unit, Unit> AnonymousPromoCodeCommand { get; }
        public ReactiveCommand<Unit, Unit> ToPayCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        private void OnScan(string scanValue)
        {
            // Second check at scan time, because a scan can arrive just as the router moves to
            // another view model.
            if (HostScreen.Router.GetCurrentViewModel() != this) { return; }

            try
            {
                // Invoke blocks until the body has run on the UI thread. The inner catch handles
                // lookup and order failures; the outer catch covers Invoke itself failing.
                Dispatcher?.Invoke(() =>
                {
                    try
                    {
                        // The handlers are tried in a fixed order and each returns true when it
                        // has consumed the scan. Later lookups run only when no earlier handler
                        // claimed the value.
                        if (_toppenCheckinService.TryHandleAndNavigate(scanValue, _order, _viewManager, _operationService,
                                HostScreen))
                            return;

                        if (_quickCheckinService.TryHandleAndNavigate(scanValue, _order, _viewManager, _operationService,
                                HostScreen, tryNavigateOnly: false))
                            return;

                        // A value that validates as a quick checkin but was not consumed above is
                        // dropped here without touching the status panel.
                        if (_validateService.QuickCheckin(scanValue)) return;

                        UserData userData = null;
                        var checkinType = CheckInType.Unknown;
                        // The card lookup goes first. The phone lookup runs only if no card data
                        // came back or the card lookup reported Error, and a valid phone number
                        // then overwrites checkinType. For example, a value valid as both card and
                        // phone whose card lookup returns Error is retried by phone and recorded
                        // as CheckInType.Phone.
                        if (_validateService.Card(scanValue))
                        {
                            _viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер карты.");
                            userData = _sailPlayUserService.GetUserData(scanValue);
                            checkinType = CheckInType.Card;
                        }

                        if ((userData == null || userData.Status.Equals(ResponceStatus.Error)) &&
                            _validateService.Phone(scanValue))
                        {
                            _viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер телефона.");
                            userData = _sailPlayUserService.GetUserDataByPhone(scanValue);
                            checkinType = CheckInType.Phone;
                        }

                        // Checked on every scan that reaches this point, even when a user was
                        // found. The result is used only when no user with Ok status exists.
                        var promocodeStatus = _promocodeService.CheckPromocode(scanValue);

                        // A found user takes precedence over any promocode match.
                        if (userData != null && userData.Status.Equals(ResponceStatus.Ok))
                        {
                            try
                            {
                                _orderUserService.AddUser(_order, userData, checkinType, _operationService);
                            }
                            catch (System.Runtime.Remoting.RemotingException ex)
                            {
                                _logger.WithoutSentry().Error(ex, "Не удалось добавить клиента к заказу: {ErMsg}", ex.Message);
                                return;
                            }

                            try
                            {
                                // A navigation failure is only logged; the user stays attached to
                                // the order.
                                _viewService.NavigateToLoyalty(HostScreen, _viewManager, _operationService, _order);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e, e.Message);
                            }
                        }
                        else if (promocodeStatus.Equals(PromocodeStatus.Ok))
                        {
                            // The promocode is applied first, and only then is the panel turned
                            // positive. The nested Invoke runs inline because this code already
                            // runs on the dispatcher thread, so StatusMessage already holds the
                            // new text when it is posted as a warning.
                            _promocodeService.AddPromocode(_order, scanValue);
                            Dispatcher?.Invoke(() =>
                            {
                                StatusMessage = $"Промокод {scanValue} был добавлен.";
                                PanelState = StatusPanelState.Positive;
                            });

                            _operationService.AddWarningMessage(StatusMessage);
                        }
                        else if (promocodeStatus.Equals(PromocodeStatus.NotFound))
                        {
                            // NotFound and NotAvailable only update the panel; nothing is sent to
                            // the operation service.
                            StatusMessage = $"Промокод {scanValue} не был найден.";
                            PanelState = StatusPanelState.Warning;
                        }
                        else if (promocodeStatus.Equals(PromocodeStatus.NotAvailable))
                        {
                            StatusMessage = $"Промокод {scanValue} не доступен.";
                            PanelState = StatusPanelState.Warning;
                        }
                        else
                        {
                            // Reached when no user was found and the promocode status matched none
                            // of the branches above. The error is shown on the panel and also
                            // posted to the operation service.
                            PanelState = StatusPanelState.Warning;
                            StatusMessage = string.Format(ErrorStatusMessage, scanValue);
                            _operationService.AddErrorMessage(StatusMessage);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, e.Message);
                    }
                    finally
                    {
                        // Resets the progress message after every path, including the early
                        // returns and the caught failures.
                        _viewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.", _disposables, _logger);
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Invoked on a pool thread by GuestCheckinObservable. It blocks on the dispatcher while
        /// navigation runs on the UI thread and logs any failure instead of failing the command.
        /// The next three actions follow the same pattern.
        /// </summary>
        private void GuestCheckin()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    _viewService.NavigateToGuestCheckin(HostScreen, _viewManager, _operationService,
                        _order, _onError);
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> GuestCheckinObservable()
        {
            // StartAsync completes on the main-thread scheduler once the pool task, and so the
            // navigation call, has finished.
            return Observable.StartAsync(() => Task.Factory.StartNew(GuestCheckin), RxApp.MainThreadScheduler);
        }

        private void GuestRegistration()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    _viewService.NavigateToRegistrationDialog(HostScreen, _viewManager, _operationService,
                        _order, _onError);
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> GuestRegistrationObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(GuestRegistration), RxApp.MainThreadScheduler);
        }

        private void IssueGuestCard()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    _viewService.NavigateToNewCardDialog(HostScreen, _viewManager, _operationService,
                        _order, _onError);
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> IssueGuestCardObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(IssueGuestCard), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Unlike the three navigations above, this one gets no _onError callback.
        /// </summary>
        private void AnonymousPromoCode()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    _viewService.NavigateToAnonymousPromocode(HostScreen, _viewManager, _operationService,
                        _order);
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> AnonymousPromoCodeObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(AnonymousPromoCode), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Dispose runs in finally, so the subscriptions end even when the host is not an
        /// AppRouterScreen or closing the view throws. Because it runs inside Invoke, the teardown
        /// is complete before the command finishes.
        /// </summary>
        private void ToPay()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    try
                    {
                        var window = HostScreen as AppRouterScreen;
                        if (window == null) return;
                        window.View.Close();
                    }
                    finally
                    {
                        Dispose();
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> ToPayObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(ToPay), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Differs from ToPay in one way: the caller is first told of a cancellation through
        /// _onError. If that callback throws, the window stays open but finally still disposes, and
        /// the exception is logged by the outer catch.
        /// </summary>
        private void Close()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    try
                    {
                        _onError.Invoke(new OperationCanceledException());
                        var window = HostScreen as AppRouterScreen;
                        if (window == null) return;
                        window.View.Close();
                    }
                    finally
                    {
                        Dispose();
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> CloseObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);
        }

        public void Dispose()
        {
            // CompositeDisposable accepts repeated Dispose calls. Once it is disposed the route
            // subscription is gone, so the scan subscription disposed next cannot be recreated.
            _disposables?.Dispose();
            _subscriptionToScan?.Dispose();
        }
    }
}
