/*
 * Drives the loyalty window for one order: it shows the guest's profile, points balance and
 * allowed points, and lets the cashier apply points and promocodes. Load fills the properties and
 * sets up the subscriptions: config changes, change notifications for this order, barcode scans
 * and command error logging. It must run before scans or order changes have any effect here. Each
 * command runs its method as a separate task via Task.Factory.StartNew, and every property write
 * goes through Dispatcher.Invoke. Applying points or promocodes and any order change all end in
 * RefreshMaxPoints, which keeps applied points within the current maximum. Close, Back, a handled
 * scan and Dispose all end the shared subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.App.Services.SailPlay;
using Plugin.App.Wpf.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels.Loyalty;

public class LoyaltyViewModel : ReactiveObject, IRoutableViewModel, IScreen, IDisposable
{
    private readonly ILogger _logger;

    private readonly IViewService _viewService;

    /// <summary>
    /// Same interface type as _loyaltyService; this field handles provisional points and the order
    /// calc, while _loyaltyService is used only for GetPointsMax.
    /// </summary>
    private readonly ILoyaltySailPlayService _loyaltySailPlayService;

    private readonly IGuestScreenContextService _gsContextService;

    private readonly IOrderPromocodeService _promocodeService;

    private readonly IOrderUserService _userService;

    private readonly ISailPlayUserService _sailPlayUserService;

    private readonly ISafeExternalDataService _externalDataService;

    private readonly IOrderSplitService _orderSplitService;

    private readonly ILoyaltySailPlayService _loyaltyService;

    private readonly IOperationService _operationService;

    private readonly IDialogNotifyService _notifyService;

    private readonly IQuickCheckinService _quickCheckinService;

    private readonly INotificationService _notificationService;

    private readonly IOrderDiscountService _orderDiscountService;

    private readonly IToppenCheckinService _toppenCheckinService;

    /// <summary>
    /// Sets WindowVisible; it is also passed to TagsViewModel so that child can hide and show this
    /// window.
    /// </summary>
    private readonly Action<bool> _visibilityChange;

    /// <summary>
    /// OpenKind decides whether Back opens the action choice dialog or pops the host router.
    /// </summary>
    private readonly WindowOptions _windowOptions;

    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    /// <summary>
    /// Starts as the config snapshot taken at construction and is replaced by throttled Changed
    /// notifications once Load has subscribed; barcode scan rules read it.
    /// </summary>
    private SailPlayPluginConfig _config;

    /// <summary>
    /// Belongs to the latest timed points message; replacing it stops older timers from clearing
    /// newer text.
    /// </summary>
    private CancellationTokenSource _pointsCts = new CancellationTokenSource();

    /// <summary>
    /// Replaced in OnOrderChanged with a fresh copy fetched by the same id.
    /// </summary>
    private IOrder _order;

    /// <summary>
    /// Null until the first Load; disposing it ends config, order-change, scan, tag and
    /// error-logging subscriptions together.
    /// </summary>
    private CompositeDisposable _disposables;

    [Reactive]
    public string FirstName { get; set; }

    [Reactive]
    public string MiddleName { get; set; }

    [Reactive]
    public string BirthDay { get; set; }

    [Reactive]
    public string Phone { get; set; }

    [Reactive]
    public string Card { get; set; }

    /// <summary>
    /// Confirmed points from the user data, not including provisional points.
    /// </summary>
    [Reactive]
    public decimal PointsBalance { get; set; }

    [Reactive]
    public decimal MaxPoints { get; set; }

    /// <summary>
    /// Value in the points input; ApplyPointsCommand is enabled only while it differs from
    /// AppliedPoints.
    /// </summary>
    [Reactive]
    public decimal EnteredPoints { get; set; }

    /// <summary>
    /// Points already written to the order as provisional, or the split order's DiscountPoints for
    /// a child order.
    /// </summary>
    [Reactive]
    public decimal AppliedPoints { get; set; }

    [Reactive]
    public string EnteredPromocode { get; set; }

    /// <summary>
    /// CanApplyPromocode checks for an entered code in this list after converting the code to upper
    /// case.
    /// </summary>
    [Reactive]
    public List<string> AppliedPromocodes { get; set; }

    [Reactive]
    public string PointsStatusText { get; set; }

    [Reactive]
    public StatusPanelState PointsState { get; set; }

    [Reactive]
    public string PromoCodeStatusText { get; set; }

    [Reactive]
    public StatusPanelState PromocodeState { get; set; }

    [Reactive]
    public bool IsShowOffers { get; set; }

    [Reactive]
    public bool IsShowOrdersHistory { get; set; }

    [Reactive]
    public bool IsShowPointsHistory { get; set; }

    [Reactive]
    public bool IsShowPrivilege { get; set; }

    [Reactive]
    public bool WindowVisible { get; set; }

    [Reactive]
    public TagsViewModel TagsVM { get; set; }

    /// <summary>
    /// Null when HostScreen is not an AppRouterScreen; all UI updates in this class are marshalled
    /// through it.
    /// </summary>
    public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

    public string UrlPathSegment => "ActionChoiceView";

    public IScreen HostScreen { get; }

    public IViewManager ViewManager { get; }

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowOffersCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowOrdersHistoryCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowPointsHistoryCommand { get; }

    public ReactiveCommand<Unit, Unit> ShowPrivilegeCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ReactiveCommand<Unit, Unit> BackCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenEditPromoCommand { get; }

    public ReactiveCommand<Unit, Unit> ApplyPointsCommand { get; }

    public ReactiveCommand<Unit, Unit> ApplyPromocodeCommand { get; }

    public ICommand OpenCommand { get; }

    /// <summary>
    /// True while the host router's navigation stack holds at least one entry, which gates
    /// BackCommand.
    /// </summary>
    public IObservable<bool> CanBackObservable { get; }

    public IObservable<bool> IsPointsMismatchObservable { get; }

    public IObservable<bool> CanApplyPromocodeObservable { get; }

    public IObservable<bool> HasAppliedPromocodesObservable { get; }

    /// <summary>
    /// Inner router for the offers, history and privilege views; each Show method resets its stack
    /// so only one child view stays on it.
    /// </summary>
    public RoutingState Router { get; }

    public LoyaltyViewModel(ILogger logger, IViewService viewService, ILoyaltySailPlayService loyaltySailPlayService, IGuestScreenContextService guestScreenContextService, ISafeExternalDataService externalDataService, IOrderSplitService orderSplitService, IOrderPromocodeService promocodeService, INotificationService notificationService, IOrderUserService userService, ISailPlayUserService sailPlayUserService, ILoyaltySailPlayService loyaltyService, IOperationService operationService, IViewManager viewManager, IDialogNotifyService notifyService, IQuickCheckinService quickCheckinService, IOrderDiscountService orderDiscountService, IToppenCheckinService toppenCheckinService, IOrder order, IScreen screen, RemoteConfigurationService<SailPlayPluginConfig> configurationService, WindowOptions windowOptions = default(WindowOptions))
    {
        Router = new RoutingState();
        _logger = logger;
        _viewService = viewService;
        _loyaltySailPlayService = loyaltySailPlayService;
        _gsContextService = guestScreenContextService;
        _promocodeService = promocodeService;
        _userService = userService;
        _sailPlayUserService = sailPlayUserService;
        _externalDataService = externalDataService;
        _orderSplitService = orderSplitService;
        _loyaltyService = loyaltyService;
        _operationService = operationService;
        ViewManager = viewManager;
        _notifyService = notifyService;
        _quickCheckinService = quickCheckinService;
        _orderDiscountService = orderDiscountService;
        _toppenCheckinService = toppenCheckinService;
        _notificationService = notificationService;
        _order = order;
        HostScreen = screen;
        _visibilityChange = v =>
        {
            WindowVisible = v;
        };
        // The window starts visible; OpenPromocodeEdit hides it only while the promocode dialog is
        // open.
        _visibilityChange(true);
        _windowOptions = windowOptions;
        _configurationService = configurationService;
        _config = configurationService.Get();
        CanBackObservable = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count).Select(count => count > 0);
        // Example: applied 0 and entered 150 enables Apply; after a successful apply both become
        // 150 and it is disabled again.
        IsPointsMismatchObservable = this.WhenAnyValue(x => x.AppliedPoints, x => x.EnteredPoints, IsPointsMismatch);
        CanApplyPromocodeObservable = this.WhenAnyValue(x => x.AppliedPromocodes, x => x.EnteredPromocode, CanApplyPromocode);
        HasAppliedPromocodesObservable = this.WhenAnyValue(x => x.AppliedPromocodes, ap => ap?.Any() ?? false);
        // Commands with a second argument can run only while that observable's latest value is
        // true.
        LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);
        ShowOrdersHistoryCommand = ReactiveCommand.CreateFromObservable(ShowOrdersHistoryObservable);
        ShowPointsHistoryCommand = ReactiveCommand.CreateFromObservable(ShowPointsHistoryObservable);
        ShowPrivilegeCommand = ReactiveCommand.CreateFromObservable(ShowPrivilegeObservable);
        ShowOffersCommand = ReactiveCommand.CreateFromObservable(ShowOffersObservable);
        CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable);
        BackCommand = ReactiveCommand.CreateFromObservable(BackObservable, CanBackObservable);
        ApplyPointsCommand = ReactiveCommand.CreateFromObservable(ApplyPointsObservable, IsPointsMismatchObservable);
        ApplyPromocodeCommand = ReactiveCommand.CreateFromObservable(ApplyPromocodeObservable, CanApplyPromocodeObservable);
        OpenEditPromoCommand = ReactiveCommand.CreateFromObservable(OpenPromocodeEditObservable, HasAppliedPromocodesObservable);
    }

    /// <summary>
    /// Acts only when this view model is current in the host router, so scans meant for another
    /// screen are ignored.
    /// </summary>
    private void OnScan(string value)
    {
        if (HostScreen.Router.GetCurrentViewModel() != this)
        {
            return;
        }
        try
        {
            Dispatcher?.Invoke(() =>
            {
                // The quick check-in is tried only if the first handler returns false; if either
                // one handles the code, subscriptions are disposed and no further scans or order
                // changes reach this instance.
                if (_toppenCheckinService.TryHandleAndNavigate(value, _order, ViewManager, _operationService, HostScreen) || _quickCheckinService.TryHandleAndNavigate(value, _order, ViewManager, _operationService, HostScreen, tryNavigateOnly: false))
                {
                    _disposables?.Dispose();
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public void Load()
    {
        try
        {
            // Subscriptions are built only when missing or disposed, so calling Load again after
            // Back or a scan does not subscribe twice.
            if (_disposables == null || _disposables.IsDisposed)
            {
                _disposables = new CompositeDisposable
                {
                    LoadCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    ShowOffersCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    ShowOrdersHistoryCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    ShowPointsHistoryCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    ShowPrivilegeCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    CloseCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    BackCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    ApplyPointsCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    ApplyPromocodeCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    _configurationService.Changed.WhereNotNull().Throttle(500.Milliseconds()).Subscribe(config =>
                    {
                        _config = config;
                    }),
                    (from item in _notificationService.OrderChanged
                        where item.Entity.Id == _order.Id
                        select item).Subscribe(OnOrderChanged),
                    _notifyService.BarcodeScanned.Where(q => !string.IsNullOrEmpty(q)).Subscribe(s =>
                    {
                        OnScan(s.UseScanRule(_config));
                    })
                };
            }
            ViewManager.SafeChangeProgressBarMessage("Получение информации о пользователе", _disposables, _logger);
            UserData user = _userService.GetUserData(_order, true);
            // Read before switching to the UI thread, so service calls do not block the
            // dispatcher.
            decimal provisionalPoints = ProvisionalPoints();
            decimal pointsMax = _loyaltyService.GetPointsMax(_order);
            Dispatcher.Invoke(() =>
            {
                FirstName = user.FirstName;
                MiddleName = user.MiddleName;
                BirthDay = user.BirthDate?.ToString("dd.MM.yyyy") ?? "не указана";
                // Removes every '+' and then adds one at the front: both "+123" and "123" become
                // "+123"; an empty phone stays empty.
                Phone = !string.IsNullOrEmpty(user.Phone) ? "+" + user.Phone.Replace("+", "") : string.Empty;
                Card = user.OriginUserId;
                PointsBalance = user.Points.Confirmed;
                MaxPoints = pointsMax;
                AppliedPoints = provisionalPoints;
                // Shows the applied amount if points are already applied; otherwise it fills in
                // the maximum. Example: applied 0 and max 300 gives 300, which differs from
                // applied and enables Apply.
                EnteredPoints = ((provisionalPoints > 0m) ? provisionalPoints : pointsMax);
                EnteredPromocode = _promocodeService.GetLastPromocode(_order);
                AppliedPromocodes = _promocodeService.GetPromocodes(_order);
                // A restored promocode shows a success status for three seconds, after which
                // ChangePromocodeState puts back the input hint.
                if (!string.IsNullOrEmpty(EnteredPromocode))
                {
                    ChangePromocodeState("Промокод был добавлен", StatusPanelState.Success, TimeSpan.FromSeconds(3));
                }
                // The flags mark the offers section as shown first.
                IsShowOffers = true;
                IsShowOrdersHistory = false;
                IsShowPointsHistory = false;
                IsShowPrivilege = false;
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
        finally
        {
            // Runs even if loading failed; LoadTags is started without being awaited and takes
            // Phone and Card as they stand, which stay unset if the failure happened before the UI
            // update.
            ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста", _disposables, _logger);
            LoadTags();
        }
    }

    public Task LoadTags()
    {
        // Builds the tags view model as a background task; its update subscription goes into
        // _disposables so it ends with the others, and it is skipped when _disposables is null.
        return Task.Run(() =>
        {
            TagsVM = new TagsViewModel(_logger, _viewService, ViewManager, _sailPlayUserService, _order, Phone, Card, HostScreen, _visibilityChange);
            _disposables?.Add(TagsVM.TagsUpdated.Subscribe(OnTagsUpdated));
        });
    }

    private void OnTagsUpdated(List<TagModel> tags)
    {
        // A tag update re-queries the maximum with forceRequestTimeout 4000, so applied points may
        // be lowered to the new limit.
        RefreshMaxPoints(4000);
    }

    public IObservable<Unit> LoadObservable()
    {
        // Load runs as its own task; the command's completion is delivered on
        // RxApp.MainThreadScheduler. The other *Observable methods follow the same pattern.
        return Observable.StartAsync(() => Task.Factory.StartNew(Load), RxApp.MainThreadScheduler);
    }

    public void Close()
    {
        try
        {
            // Subscriptions end first, so order changes and scans arriving while the window closes
            // are no longer handled here.
            _disposables?.Dispose();
            Dispatcher.Invoke(CloseActionChoiceWindow);
            Task.Run(() =>
            {
                try
                {
                    // The discount is recalculated in the background only for an order in Bill
                    // status, using the cart from GetCalc (null if the calc is null), with a full
                    // refresh. Failures are logged at Information level and never reach the UI.
                    if (_order.Status == OrderStatus.Bill)
                    {
                        var discount = _loyaltySailPlayService.GetCalc(_order)?.Cart;
                        _orderDiscountService.UpdateDiscount(_order, discount, null, fullRefresh: true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Information("Не удалось обновить скидку по закрытию окна лояльности для заказа пречека из за ошибки: {ErMsg}", ex.Message);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> CloseObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);
    }

    public void Back()
    {
        try
        {
            _disposables?.Dispose();
            Dispatcher.Invoke(() =>
            {
                // When the window was opened without the action choice step, there is no earlier
                // screen to pop, so the action choice dialog is opened instead of navigating back.
                if (_windowOptions.OpenKind == OpenKind.WithoutActionChoice)
                {
                    _viewService.NavigateToActionChoiceDialog(HostScreen, ViewManager, _operationService, _order);
                }
                else
                {
                    HostScreen.Router.NavigateBack.Execute().RunAsync();
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> BackObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(Back), RxApp.MainThreadScheduler);
    }

    public void ShowPointsHistory()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                // The view service builds the child view model, and NavigateAndReset makes it the
                // only entry in the inner router.
                Router.NavigateAndReset.Execute(_viewService.NavigateToPointsHistory(Router, HostScreen, _order));
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> ShowPointsHistoryObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(ShowPointsHistory), RxApp.MainThreadScheduler);
    }

    public void ShowOrdersHistory()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                Router.NavigateAndReset.Execute(_viewService.NavigateToOrdersHistory(Router, HostScreen, _order));
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> ShowOrdersHistoryObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(ShowOrdersHistory), RxApp.MainThreadScheduler);
    }

    public void ShowPrivilege()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                Router.NavigateAndReset.Execute(_viewService.NavigateToUserPrivilege(Router, HostScreen, _order));
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> ShowPrivilegeObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(ShowPrivilege), RxApp.MainThreadScheduler);
    }

    public void ShowOffers()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                Router.NavigateAndReset.Execute(_viewService.NavigateToOffers(Router, HostScreen, _operationService, _order));
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> ShowOffersObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(ShowOffers), RxApp.MainThreadScheduler);
    }

    public void ApplyPoints()
    {
        try
        {
            _logger.Information("Была нажата кнопка списания на {Points} бонусов", EnteredPoints);
            // Entered points are capped at MaxPoints: entering 500 with a max of 300 applies 300
            // and shows a warning, while entering 200 applies 200 and shows success.
            bool overLimit = EnteredPoints > MaxPoints;
            decimal pointsToApply = overLimit ? MaxPoints : EnteredPoints;
            _loyaltySailPlayService.AddProvisionalPoints(pointsToApply, _order);
            // The applied value is read back from the service rather than taken from the entered
            // one, so split orders show their own DiscountPoints.
            decimal appliedPoints = ProvisionalPoints();
            Dispatcher.Invoke(() =>
            {
                EnteredPoints = pointsToApply;
                AppliedPoints = appliedPoints;
                if (!overLimit)
                {
                    PushPointsMessage(StatusPanelState.Success, "Баллы были добавлены в заказ");
                }
                else
                {
                    PushPointsMessage(StatusPanelState.Warning, "Было добавлено максимально допустимое количество баллов для заказа");
                }
            });
            // Applying points may change the allowed maximum, so the limit is checked again before
            // the guest screen context is updated.
            RefreshMaxPoints();
            _gsContextService.UpdateContext(_order);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
            Dispatcher.Invoke(() =>
            {
                // The exception text is shown in the points status panel, and no timeout is set,
                // so it stays until the next message.
                PushPointsMessage(StatusPanelState.Error, "Не удалось добавить баллы в заказ: " + ex.Message);
            });
        }
    }

    public IObservable<Unit> ApplyPointsObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(ApplyPoints), RxApp.MainThreadScheduler);
    }

    public void ApplyPromocode()
    {
        try
        {
            // The code is checked against the displayed Phone, which has the '+' prefix added by
            // Load.
            PromocodeStatus promocodeStatus = _promocodeService.CheckPromocode(EnteredPromocode, Phone);
            if (promocodeStatus == PromocodeStatus.Ok)
            {
                // The order is fetched again by id before the code is added, while the displayed
                // list is then read from the cached _order.
                IOrder order = _operationService.GetOrderById(_order.Id);
                _promocodeService.AddPromocode(order, EnteredPromocode);
                Dispatcher.Invoke(() =>
                {
                    AppliedPromocodes = _promocodeService.GetPromocodes(_order);
                    PromoCodeStatusText = "Промокод был добавлен";
                    PromocodeState = StatusPanelState.Success;
                });
                _gsContextService.UpdateContext(_order);
                RefreshMaxPoints();
                // Every outcome is also posted through AddWarningMessage with the same text shown
                // in the panel.
                _operationService.AddWarningMessage(PromoCodeStatusText);
            }
            else if (promocodeStatus == PromocodeStatus.NotFound)
            {
                Dispatcher.Invoke(() =>
                {
                    PromoCodeStatusText = "Промокод не был найден";
                    PromocodeState = StatusPanelState.Error;
                });
                _operationService.AddWarningMessage(PromoCodeStatusText);
            }
            else if (promocodeStatus == PromocodeStatus.NotAvailable)
            {
                Dispatcher.Invoke(() =>
                {
                    PromoCodeStatusText = "Промокод недоступен";
                    PromocodeState = StatusPanelState.Error;
                });
                _operationService.AddWarningMessage(PromoCodeStatusText);
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    PromoCodeStatusText = "Промокод не был добавлен";
                    PromocodeState = StatusPanelState.Error;
                });
                _operationService.AddWarningMessage(PromoCodeStatusText);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> ApplyPromocodeObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(ApplyPromocode), RxApp.MainThreadScheduler);
    }

    public void OpenPromocodeEdit()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                // The window is hidden while the edit dialog runs; the finally block makes it
                // visible again even if the dialog throws.
                WindowVisible = false;
                _visibilityChange(false);
                try
                {
                    List<PromocodeModel> promocodes = _viewService.ShowPromocodesEditDialog(ViewManager, _order, Phone);
                    // A null result means the dialog returned no list, and nothing is changed.
                    if (promocodes != null)
                    {
                        List<string> promocodeNames = promocodes.Select(x => x.Name).ToList();
                        // SequenceEqual depends on order, so ["A","B"] against stored ["B","A"]
                        // counts as a change and is saved.
                        if (!promocodeNames.SequenceEqual(_promocodeService.GetPromocodes(_order)))
                        {
                            _promocodeService.SetPromocodes(_order, promocodeNames);
                            AppliedPromocodes = promocodeNames;
                            EnteredPromocode = string.Empty;
                            _gsContextService.UpdateContext(_order);
                            RefreshMaxPoints();
                        }
                    }
                }
                finally
                {
                    _visibilityChange(true);
                    WindowVisible = true;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public IObservable<Unit> OpenPromocodeEditObservable()
    {
        return Observable.StartAsync(() => Task.Factory.StartNew(OpenPromocodeEdit), RxApp.MainThreadScheduler);
    }

    /// <summary>
    /// As an async void method, callers do not wait for it. It shows the status, waits for the
    /// duration and then restores the input hint, or the hint for an order in Bill status.
    /// </summary>
    private async void ChangePromocodeState(string text, StatusPanelState state, TimeSpan duration)
    {
        Dispatcher.Invoke(() =>
        {
            PromoCodeStatusText = text;
            PromocodeState = state;
        });
        await Task.Delay(duration);
        string promoStatusText = "Введите промокод и нажмите кнопку «Применить»";
        if (_order.Status.Equals(OrderStatus.Bill))
        {
            promoStatusText = "Для добавления промокода снимите пречек";
        }
        Dispatcher.Invoke(() =>
        {
            PromoCodeStatusText = promoStatusText;
            PromocodeState = StatusPanelState.Default;
        });
    }

    /// <summary>
    /// Rejects blank codes and orders in Bill status. The duplicate check uses upper case: "abc" is
    /// rejected if ["ABC"] is applied, but is allowed if ["abc"] is stored.
    /// </summary>
    private bool CanApplyPromocode(List<string> appliedPromocodes, string promocode)
    {
        if (string.IsNullOrWhiteSpace(promocode))
        {
            return false;
        }
        if (_order.Status.Equals(OrderStatus.Bill))
        {
            return false;
        }
        if (appliedPromocodes?.Contains(promocode.ToUpper()) == true)
        {
            return false;
        }
        return true;
    }

    private bool IsPointsMismatch(decimal appliedPoints, decimal points)
    {
        return points != appliedPoints;
    }

    /// <summary>
    /// Two cases. If applied points exceed the new maximum, the maximum is applied and all three
    /// values are set to it (applied 500 with max 300 gives 300 for each). If only the maximum
    /// changed, applied points are read again and the input shows them, or the new maximum when
    /// none are applied. If neither holds, nothing changes.
    /// </summary>
    private void RefreshMaxPoints(int? forceRequestTimeout = null)
    {
        decimal pointsMax = _loyaltyService.GetPointsMax(_order, forceRequestTimeout);
        if (AppliedPoints > pointsMax)
        {
            _loyaltySailPlayService.AddProvisionalPoints(pointsMax, _order);
            Dispatcher.Invoke(() =>
            {
                MaxPoints = pointsMax;
                EnteredPoints = MaxPoints;
                AppliedPoints = MaxPoints;
            });
            // Warnings here are pushed without a timeout, so they stay until another points
            // message replaces them.
            PushPointsMessage(StatusPanelState.Warning, "Количество бонусов для списания было изменено на максимально доступное");
        }
        else if (MaxPoints != pointsMax)
        {
            Dispatcher.Invoke(() =>
            {
                AppliedPoints = ProvisionalPoints();
                MaxPoints = pointsMax;
                EnteredPoints = ((AppliedPoints == 0m) ? pointsMax : AppliedPoints);
            });
            PushPointsMessage(StatusPanelState.Warning, $"Максимальное доступное для списание количество бонусов изменено на {pointsMax}");
        }
    }

    /// <summary>
    /// The status is cleared only when a timeout is given. The background wait clears it only if
    /// the wait timed out without cancellation and this token source is still the current one, so a
    /// newer message is never wiped by an older timer.
    /// </summary>
    private void PushPointsMessage(StatusPanelState state, string text, TimeSpan timeout = default(TimeSpan))
    {
        Dispatcher.Invoke(() =>
        {
            PointsState = state;
            PointsStatusText = text;
        });
        if (timeout != default(TimeSpan))
        {
            _pointsCts?.Cancel();
            _pointsCts = new CancellationTokenSource();
            CancellationTokenSource cts = _pointsCts;
            Task.Run(() =>
            {
                try
                {
                    // WaitOne returns false on timeout; a Cancel from a newer message makes it
                    // return true, which skips the clear.
                    if (!cts.Token.WaitHandle.WaitOne(timeout) && _pointsCts == cts && !cts.IsCancellationRequested)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            PointsState = StatusPanelState.Default;
                            PointsStatusText = string.Empty;
                        });
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            });
        }
    }

    private void OnOrderChanged(EntityChangedEventArgs<IOrder> entity)
    {
        try
        {
            // The order is reloaded by id so that later calls see its current state.
            // ClearProvisionalPoints is then called for it before the limit is rechecked.
            _order = _operationService.GetOrderById(_order.Id);
            _loyaltySailPlayService.ClearProvisionalPoints(_order);
            RefreshMaxPoints();
            Dispatcher.Invoke(() =>
            {
                // Read after the clear and the refresh, so the field shows what the service
                // reports now.
                AppliedPoints = ProvisionalPoints();
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    public void Dispose()
    {
        // Only the subscriptions are released; the window and the routers are left unchanged.
        _disposables?.Dispose();
    }

    private decimal ProvisionalPoints()
    {
        // An order without a parent id reads points from the loyalty service; a split child order
        // uses its SailPlay order's DiscountPoints.
        if (!_order.GetParentId(_externalDataService).HasValue)
        {
            return _loyaltySailPlayService.GetProvisionalPoints(_order);
        }
        return _orderSplitService.GetSailPlayOrder(_order).DiscountPoints;
    }

    /// <summary>
    /// Disposes the first ActionChoiceViewModel on the host navigation stack, if there is one, and
    /// then closes the host view.
    /// </summary>
    private void CloseActionChoiceWindow()
    {
        (HostScreen.Router.NavigationStack.FirstOrDefault(item => item is ActionChoiceViewModel) as ActionChoiceViewModel)?.Dispose();
        (HostScreen as AppRouterScreen)?.View.Close();
    }
}
