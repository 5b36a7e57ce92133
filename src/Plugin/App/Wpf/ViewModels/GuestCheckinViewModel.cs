/*
 * Attaches a loyalty guest to an order using a phone number or card number, which can be typed in
 * or scanned. The constructor reads the plugin config, keeps it current through the config
 * service's Changed stream, builds the commands and starts Load at once. Load registers the scan,
 * phone-edit and command-error subscriptions in _disposables and prefills Phone or Card from the
 * user already on the order. Continue looks the guest up, adds them to the order if needed and
 * opens the loyalty view. UI-bound properties are set through the view's Dispatcher, and
 * _disposables is disposed whenever this screen is left.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels {
    public class GuestCheckinViewModel : ReactiveObject, IRoutableViewModel {
        /// <summary>
        /// The {0} placeholder is filled with RangeCountCharCardNumber when CardValidate rejects a
        /// non-blank card number.
        /// </summary>
        private const string CardNumberNotValidMessage = "Номер карты должен содержать {0} символов";

        private const string DefaultStatusMessage =
            "Чтобы зачекинить гостя, введите номер телефона или номер карты.";

        private readonly ILogger _logger;
        private readonly IDialogNotifyService _notifyService;
        private readonly IViewService _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IOrder _order;
        private readonly Action<Exception> _onError;
        private readonly CancellationTokenSource _tokenSource;
        private readonly IValidateService _validateService;
        private readonly IQuickCheckinService _quickCheckinService;
        private readonly IToppenCheckinService _toppenCheckinService;
        private readonly ISafeExternalDataService _externalDataService;
        /// <summary>
        /// This field is not readonly because the Changed subscription replaces it, so scan rules
        /// always use the latest config.
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// Stays null until Load runs, which is why every Dispose call on it uses ?. to skip it. It
        /// is disposed when navigating back, after opening the loyalty view, and after a check-in
        /// service handles a scan.
        /// </summary>
        private CompositeDisposable _disposables;

        public GuestCheckinViewModel(RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILogger logger, IDialogNotifyService notifyService, IViewService viewService,
            ISailPlayUserService sailPlayUserService, IOrderUserService orderUserService,
            IOperationService operationService, IViewManager viewManager,
            IOrder order, Action<Exception> onError, IScreen screen, IValidateService validateService,
            ISafeExternalDataService externalDataService, IToppenCheckinService toppenCheckinService, IQuickCheckinService quickCheckinService) {
            StatusMessage = DefaultStatusMessage;
            
            _logger = logger;
            _notifyService = notifyService;
            _viewService = viewService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _validateService = validateService;
            _toppenCheckinService = toppenCheckinService;
            _quickCheckinService = quickCheckinService;
            _externalDataService = externalDataService;
            ViewManager = viewManager;
            _order = order;
            _onError = onError;
            HostScreen = screen;
            _tokenSource = new CancellationTokenSource();

            _config = configurationService.Get();
            RangeCountCharCardNumber = _config.RangeCountCharCardNumber;
            IsAcceptManualCheckIn = _config.IsAcceptManualCheckIn;
            // Null configs are filtered out, so the previous values stay in force. This
            // subscription is not added to _disposables, so disposing them does not end it.
            configurationService.Changed.Where(q => q != null).Subscribe(conf => {
                _config = conf;
                RangeCountCharCardNumber = conf.RangeCountCharCardNumber;
                IsAcceptManualCheckIn = conf.IsAcceptManualCheckIn;

            });


            // Because CanContinue calls CardValidate, every change to Phone or Card can also
            // rewrite the status panel.
            CanContinueObservable = this.WhenAnyValue(x => x.Phone, x => x.Card, CanContinue);
            // The Back command is enabled only while the router's navigation stack holds at least
            // one entry.
            CanBackObservable = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count)
                                    .Select(count => count > 0);

            LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);
            ContinueCommand = ReactiveCommand.CreateFromObservable<bool, Unit>(ContinueObservable, CanContinueObservable);
            BackCommand = ReactiveCommand.CreateFromObservable(NavigateBackObservable, CanBackObservable);

            // Load starts as soon as the view model is built. The token source is used only for
            // this call.
            LoadCommand.Execute().RunAsync(_tokenSource.Token);
        }

        [Reactive]
        public string Phone { get; set; }

        [Reactive]
        public string Card { get; set; }
        
        [Reactive]
        public string RangeCountCharCardNumber { get; set; }

        [Reactive]
        public string StatusMessage { get; set; }

        [Reactive]
        public bool IsAcceptManualCheckIn { get; set; }
        
        [Reactive]
        public StatusPanelState PanelState { get; set; }

        /// <summary>
        /// This is null when HostScreen is not an AppRouterScreen. Each Dispatcher?.Invoke below
        /// then skips its UI update without running it.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => "GuestCheckinView";

        public IScreen HostScreen { get; }
        
        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> LoadCommand { get; }

        public ReactiveCommand<bool, Unit> ContinueCommand { get; }
        
        public ReactiveCommand<Unit, Unit> BackCommand { get; }
        
        public IObservable<bool> CanContinueObservable { get; }
        
        public IObservable<bool> CanBackObservable { get; }

        /// <summary>
        /// The subscriptions are disposed before navigating, so scans and phone edits stop reaching
        /// this instance. Errors are logged and not rethrown.
        /// </summary>
        public void NavigateBack() {
            try {
                Dispatcher?.Invoke(() => {
                    _disposables?.Dispose();
                    HostScreen.Router.NavigateBack.Execute();
                });
            }
            catch (Exception e) {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> NavigateBackObservable() {
            // This wraps the synchronous method in a task for the command. UI work inside it is
            // sent back through the Dispatcher.
            return Observable.StartAsync(() => Task.Factory.StartNew(NavigateBack), RxApp.MainThreadScheduler);
        }

        public void Load() {
            try {
                // WhenAnyValue emits the current Phone at once, so OnPhoneChange runs here and
                // fills an empty Phone with the culture's country code. Each scan goes through
                // UseScanRule with the config that is current when the scan arrives.
                _disposables = new CompositeDisposable {
                    ContinueCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                    BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                    _notifyService.BarcodeScanned.WhereNotNull().Subscribe(s => OnBarcodeScanned(s.UseScanRule(_config))),
                    this.WhenAnyValue(vm => vm.Phone).Subscribe(OnPhoneChange)
                };

                ViewManager.SafeChangeProgressBarMessage("Получение информации о добавленном в заказ пользователе.",_disposables, _logger);

                var phone = _orderUserService.GetUserPhone(_order);
                var card = _orderUserService.GetUserCard(_order);
                // The check-in type is worked out from the order together with the phone and card
                // read just above.
                var checkInType = _order.GetCheckinType(phone, card, _externalDataService, _logger);
                Dispatcher?.Invoke(() => {
                    // When manual check-in is off, the fields are left unchanged and only a
                    // warning is shown. Scans are still handled through the subscription.
                    if (IsAcceptManualCheckIn) {
                        if (checkInType == CheckInType.Card) {
                            // If the card is invalid, the phone is used as a fallback. If neither
                            // is valid, both fields stay as they are. SetStatusPanel then clears
                            // the error that CardValidate may have set.
                            if (CardValidate(card)) {
                                Card = card;
                                Phone = string.Empty;
                            } else if (_validateService.Phone(phone)) {
                                Phone = phone;
                                Card = string.Empty;
                                SetStatusPanel();
                            }
                        } else if (checkInType == CheckInType.Phone) {
                            Phone = phone;
                            Card = string.Empty;
                            SetStatusPanel();
                        } else {
                            Phone = string.Empty;
                            Card = string.Empty;
                        }
                    } else {
                        SetStatusPanel("Ручной ввод данных клиента не доступен, для добавления гостя к заказу необходимо воспользоваться сканером",
                            StatusPanelState.Warning);
                    }

                });
            }
            catch (Exception e) {
                _logger.Error(e, e.Message);
            }
            finally {
                // This runs even after an error, so the progress text always goes back to the
                // generic wait message.
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.",_disposables, _logger);
            }
        }

        public void SetStatusPanel(string message = null, StatusPanelState panelState = StatusPanelState.Default) {
            PanelState = panelState;
            // The message is shown only for a non-default state. For example, SetStatusPanel("x")
            // shows DefaultStatusMessage, while SetStatusPanel(null, StatusPanelState.Warning)
            // shows DefaultStatusMessage with a warning state.
            StatusMessage = PanelState != StatusPanelState.Default ? message ?? DefaultStatusMessage : DefaultStatusMessage;
        }

        private IObservable<Unit> LoadObservable() {
            return Observable
                  .StartAsync(() => Task.Factory.StartNew(Load), RxApp.MainThreadScheduler);
        }

        public void Continue(bool checkInByHand) {
            try {
                // This clears any warning or error left from an earlier attempt.
                Dispatcher.Invoke(() => { SetStatusPanel(); });

                UserData user = null;
                var checkInType = CheckInType.Unknown;
                // The phone takes precedence: when both the phone and the card are valid, only the
                // phone lookup runs.
                if (_validateService.Phone(Phone)) {
                    ViewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер телефона.",_disposables, _logger);

                    user = _sailPlayUserService.GetUserDataByPhone(Phone);
                    checkInType = CheckInType.Phone;
                }
                else if (CardValidate(Card)) {
                    ViewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер карты.",_disposables, _logger);

                    user = _sailPlayUserService.GetUserData(Card);
                    checkInType = CheckInType.Card;
                }
                else {
                    // The user stays null in this branch, so the block below also adds the message
                    // that the guest could not be found.
                    _operationService.AddErrorMessage("Для продолжения необходимо ввести номер телефона или карты.");
                }

                // Only a NotFound status code shows the warning panel. Other failures produce just
                // the operation error message.
                if (user == null || user.Status != ResponceStatus.Ok) {
                    _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                    if(user != null && user.StatusCode == ResponceStatusCode.NotFound)
                        Dispatcher.Invoke(() => { SetStatusPanel("Не удалось найли гостя, проверьте корректность введенных данных", StatusPanelState.Warning); });
                }
                else {
                    var userNow = _orderUserService.GetUserData(_order, false);
                    // The user is compared by "Id-Phone". If the order already holds
                    // "15-79001234567" and the lookup returns the same pair, the order is left
                    // unchanged. Otherwise the user is added with checkInByHand, which is false
                    // when the scan handler starts Continue.
                    if(userNow == null || userNow.Id+"-"+userNow.Phone != user.Id + "-" +user.Phone)
                        _orderUserService.AddUser(_order, user, checkInType, _operationService, checkInByHand);
                    Dispatcher?.Invoke(() => {
                        try {
                            // Disposal sits in finally, so the subscriptions end even if
                            // navigation throws.
                            _viewService.NavigateToLoyalty(HostScreen, ViewManager, _operationService, _order);
                        }
                        finally {
                            _disposables?.Dispose();
                        }
                    });
                }
            }
            catch (Exception e) {
                _logger.Error(e, e.Message);
            }
            finally {
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.",_disposables, _logger);
            }
        }

        private IObservable<Unit> ContinueObservable(bool checkInByHand) {
            return Observable
                  .StartAsync(() => Task.Factory.StartNew(() => Continue(checkInByHand)), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Both checks are always evaluated, so CardValidate updates the status panel even when the
        /// phone alone is valid.
        /// </summary>
        private bool CanContinue(string phone, string card) {
            var phoneValid = _validateService.Phone(phone);
            var cardValid = CardValidate(card);
            return phoneValid || cardValid;
        }
        
        /// <summary>
        /// A non-blank invalid number sets an error panel that shows the expected length, and a
        /// valid number resets the panel. A blank value leaves the panel unchanged.
        /// </summary>
        private bool CardValidate(string cardNumber) {
            var isValid = _validateService.Card(cardNumber);
            Dispatcher?.Invoke(() => {
                if(!string.IsNullOrWhiteSpace(cardNumber) && !isValid)
                    SetStatusPanel(
                        string.Format(CardNumberNotValidMessage, RangeCountCharCardNumber), StatusPanelState.Error);
                else if (isValid)
                    SetStatusPanel();
            });
            
            return isValid;
        }

        /// <summary>
        /// An empty value or a lone "+" is replaced with the current culture's phone code, so the
        /// field always starts with the prefix.
        /// </summary>
        private void OnPhoneChange(string value) {
            if (string.IsNullOrWhiteSpace(value) || value == "+")
                Dispatcher?.Invoke(() => Phone = PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture));
            else
                Dispatcher?.Invoke(() => { });
        }

        private void OnBarcodeScanned(string value) {
            // The scan subscription lives until disposal, so scans that arrive while another view
            // model is current are ignored.
            if (HostScreen.Router.GetCurrentViewModel() != this)
                return;
            Dispatcher?.Invoke(() => {
                // The lock serializes scan handling on this instance.
                lock (this) {
                    try {
                        // Check-in services get the scan first, in this order. When one handles it
                        // and navigates away, the subscriptions end here.
                        if (_toppenCheckinService.TryHandleAndNavigate(value, _order, ViewManager, _operationService, HostScreen)) {
                            _disposables?.Dispose();
                            return;
                        }

                        if (_quickCheckinService.TryHandleAndNavigate(value, _order, ViewManager, _operationService,
                                HostScreen)) {
                            _disposables?.Dispose();
                            return;
                        }

                        // A value in quick check-in format that neither service handled is dropped
                        // without a message.
                        if (_validateService.QuickCheckin(value))
                            return;

                        // As in Continue, a value that passes both checks is treated as a phone
                        // number.
                        if (_validateService.Phone(value)) {
                            Card = string.Empty;
                            Phone = value;
                        }
                        else if (CardValidate(value)) {
                            Phone = string.Empty;
                            Card = value;
                        }
                        else {
                            _operationService.AddErrorMessage($"Значение '{value}' не было определено как телефон или карта.");
                            return;
                        }

                        if (CanContinue(Phone, Card)) {
                            // Passing false marks this as a scanner check-in rather than a manual
                            // one.
                            ContinueCommand.Execute(false).RunAsync(CancellationToken.None);
                        }
                    }
                    catch (RemotingException) {
                        return;
                    }
                    catch (Exception e) {
                        _logger.Error(e, e.Message);
                    }    
                }
            });
        }
    }
}
