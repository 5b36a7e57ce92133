/*
 * Registers a guest by phone, or issues a new card, and attaches the resulting user to an order.
 * The phone must first be confirmed with an SMS code, sent through the Toppen client or through
 * the sender client depending on ToppenConfig.UseToppenSms. With Toppen the server checks the
 * typed code just before creation; otherwise the code returned by the sender is kept in
 * ReceivedPinCode and compared locally. The Can* functions turn phone, card and code validation
 * into the commands' enabled state. Each command runs its work on a thread-pool task and sets
 * UI-bound properties and navigates through the view's Dispatcher. On success the user is added to
 * the order and the secondary user editor opens.
 */
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Clients.SailPlay.Responses;
using Clients.Toppen.Interfaces;
using Clients.Toppen.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.BindExtensions.Providers;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using RestSharp;
using Serilog;
using System;
using System.Globalization;
using System.Windows.Threading;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Clients.SailPlay.Interfaces;
using System.Net;

namespace Plugin.App.Wpf.ViewModels
{
    public class PrimaryUserEditorViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly ToppenConfig _toppenConfig;
        private readonly ILogger _logger;
        private readonly IViewService _viewService;
        private readonly IOperationService _operationService;
        private readonly IValidateService _validateService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly ISenderClient _senderClient;
        private readonly IToppenClient _toppenClient;
        private readonly IOrder _order;

        /// <summary>Создаёт экран регистрации гостя или выдачи новой карты (режим <paramref name="editorMode"/>) для заказа.</summary>
        public PrimaryUserEditorViewModel(
            ILogger logger,
            IViewService viewService,
            IValidateService validateService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            ISenderClient senderClient,
            IToppenClient toppenClient,
            ToppenConfig toppenConfig,
            IOperationService operationService,
            IViewManager viewManager,
            IOrder order,
            PrimaryUserEditorMode editorMode,
            IScreen screen)
        {
            HostScreen = screen;
            ViewManager = viewManager;
            EditorMode = editorMode;
            _logger = logger;
            _viewService = viewService;
            _validateService = validateService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _senderClient = senderClient;
            _toppenClient = toppenClient;
            _toppenConfig = toppenConfig;
            _operationService = operationService;
            _order = order;

            // Each predicate re-runs whenever one of the named properties changes, so the buttons
            // follow the input as it is typed.
            CanSendSmsCodeObservable = this.WhenAnyValue(x => x.Phone, CanSendSmsCode);
            CanCreateGuestObservable = this.WhenAnyValue(x => x.Phone, x => x.Card, x => x.PinCode, x => x.ReceivedPinCode, CanCreateGuest);
            CanCreateNewCardObservable = this.WhenAnyValue(x => x.Phone, x => x.Card, x => x.PinCode, x => x.ReceivedPinCode, CanCreateNewCard);
            // Back is enabled only while the router's navigation stack is not empty.
            CanBackObservable = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count)
                                    .Select(count => count > 0);

            SendSmsCodeCommand = ReactiveCommand.CreateFromObservable(SendSmsCodeObservable, CanSendSmsCodeObservable);
            CreateGuestCommand = ReactiveCommand.CreateFromObservable(CreateGuestObservable, CanCreateGuestObservable);
            CreateNewCardCommand = ReactiveCommand.CreateFromObservable(CreateNewCardObservable, CanCreateNewCardObservable);
            BackCommand = ReactiveCommand.CreateFromObservable(() => HostScreen.Router.NavigateBack.Execute(), CanBackObservable);

            // These subscriptions log command errors; exceptions that the handlers do not catch
            // themselves, such as from IsCodeVerified, which runs outside their try blocks, arrive
            // here. The Phone subscription clears the entered codes on every phone change.
            _disposables = new CompositeDisposable
            {
                SendSmsCodeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                CreateGuestCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                CreateNewCardCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)),
                this.WhenAnyValue(vm => vm.Phone).Subscribe(OnPhoneChange)
            };
        }

        [Reactive]
        public string Phone { get; set; }

        [Reactive]
        public string ReceivedPinCode { get; set; }

        [Reactive]
        public string PinCode { get; set; }

        [Reactive]
        public string Card { get; set; }

        [Reactive]
        public PrimaryUserEditorMode EditorMode { get; set; }

        /// <summary>
        /// Casts HostScreen to AppRouterScreen without a null check, so this screen must be hosted
        /// by one.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;
        public string UrlPathSegment => "GuestCheckinView";
        public IScreen HostScreen { get; }
        public IViewManager ViewManager { get; }

        #region Commands
        public ReactiveCommand<Unit, Unit> SendSmsCodeCommand { get; }
        public ReactiveCommand<Unit, Unit> CreateGuestCommand { get; }
        public ReactiveCommand<Unit, Unit> CreateNewCardCommand { get; }
        public ReactiveCommand<Unit, IRoutableViewModel> BackCommand { get; }
        #endregion

        #region Observables
        public IObservable<bool> CanSendSmsCodeObservable { get; }

        public IObservable<bool> CanCreateGuestObservable { get; }

        public IObservable<bool> CanCreateNewCardObservable { get; }
        public IObservable<bool> CanBackObservable { get; }
        #endregion

        #region Handler
        public void SendSmsCode()
        {
            try
            {
                // Toppen path: the code stays on the server, so ReceivedPinCode is not filled
                // here.
                if (_toppenConfig.UseToppenSms)
                {
                    // The country comes from the number itself when PhoneHelper recognises it,
                    // otherwise from ToppenCountryCode in the config.
                    var responseSms = _toppenClient.SendSmsCode(Phone, PhoneHelper.GetCountryIso2String(Phone) ?? _toppenConfig.ToppenCountryCode);

                    // Only 201 Created counts as sent; a 400 shows the response body to the user,
                    // any other status a generic message.
                    if (responseSms.StatusCode != HttpStatusCode.Created)
                    {
                        if (responseSms.StatusCode == HttpStatusCode.BadRequest)
                        {
                            _operationService.AddErrorMessage($"Не удалось отправить код, ошибка: {responseSms.Content}", 5.Seconds());

                            return;
                        }

                        _operationService.AddErrorMessage($"Не удалось отправить код", 5.Seconds());
                    }
                }
                else
                {
                    // Sender path: a failed request, an empty body or a non-Ok status returns
                    // without a message and leaves ReceivedPinCode unchanged.
                    var response = _senderClient.SendSmsCode(Phone);

                    if (!response.IsSuccessful)
                    {
                        return;
                    }

                    var data = response.Data;

                    if (data == default)
                    {
                        return;
                    }

                    if (data.Status == ResponceStatus.Ok)
                    {
                        // SendSmsCode runs on a thread-pool task, so the bound property is set on
                        // the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            ReceivedPinCode = data.SmsCode;
                        });
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        public IObservable<Unit> SendSmsCodeObservable()
        {
            // Runs SendSmsCode on a thread-pool task and delivers completion on the main-thread
            // scheduler; the command stays busy until then.
            return Observable.StartAsync(() => Task.Factory.StartNew(SendSmsCode), RxApp.MainThreadScheduler);
        }

        public void CreateGuest()
        {
            // With Toppen the code is checked on the server before any SailPlay call; without
            // Toppen this passes and the check already happened in CanContinue.
            if (!IsCodeVerified())
            {
                return;
            }

            try
            {
                ViewManager.ChangeProgressBarMessage("Создание гостя в системе SailPlay.");

                // A default result means SailPlay created no user, which is reported only through
                // the progress bar message.
                var user = _sailPlayUserService.CreateGuest(Phone, Card, RegistrationType.Handle);

                if (user == default)
                {
                    ViewManager.ChangeProgressBarMessage("Пользователь не был создан.");
                }
                else
                {
                    ViewManager.ChangeProgressBarMessage("Пользователь был создан.");

                    // The user is attached to the order with check-in type Phone before the next
                    // screen opens.
                    _orderUserService.AddUser(_order, user, CheckInType.Phone, _operationService, true);

                    Dispatcher.Invoke(() =>
                    {
                        _viewService.NavigateToSecondaryUserEditor(HostScreen, ViewManager, _operationService, _order);
                    });
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
            finally
            {
                // The progress message is reset whether creation succeeded, returned nothing or
                // threw.
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.", _disposables, _logger);
            }
        }

        public IObservable<Unit> CreateGuestObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() => CreateGuest()), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// The card may be left empty here, but if given it must be valid; for example a valid
        /// phone, an empty card and PinCode "1234" equal to ReceivedPinCode "1234" return true.
        /// </summary>
        internal bool CanCreateGuest(string phone, string card, string pinCode, string receivedPinCode)
        {
            if (!_validateService.Phone(phone))
            {
                return false;
            }

            if (!(string.IsNullOrEmpty(card) || _validateService.Card(card)))
            {
                return false;
            }

            return CanContinue(pinCode, receivedPinCode);
        }

        internal bool CanSendSmsCode(string phone)
        {
            if (_validateService.Phone(phone))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With Toppen this is always true, since the server verifies the code later in
        /// IsCodeVerified. Otherwise the typed code must be non-blank and equal the sender's code,
        /// so a blank PinCode is refused even when ReceivedPinCode is also blank.
        /// </summary>
        internal bool CanContinue(string pinCode, string receivedPinCode)
        {
            if (_toppenConfig.UseToppenSms)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(pinCode))
            {
                return pinCode == receivedPinCode;
            }

            return false;
        }

        /// <summary>
        /// Same flow as CreateGuest, except the card is required and the user is attached with
        /// check-in type Card.
        /// </summary>
        public void CreateNewCard()
        {
            if (!IsCodeVerified())
            {
                return;
            }

            try
            {
                ViewManager.ChangeProgressBarMessage("Регистрация новой карты гостя.");

                var user = _sailPlayUserService.CreateNewCard(Phone, Card, RegistrationType.Handle);

                if (user == default)
                {
                    ViewManager.ChangeProgressBarMessage("Новая карта не была зарегистрирована.");
                }
                else
                {
                    ViewManager.ChangeProgressBarMessage("Новая карта была зарегистрирована.");

                    _orderUserService.AddUser(_order, user, CheckInType.Card, _operationService, true);

                    Dispatcher.Invoke(() =>
                    {
                        _viewService.NavigateToSecondaryUserEditor(HostScreen, ViewManager, _operationService, _order);
                    });
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
            finally
            {
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.", _disposables, _logger);
            }
        }

        public IObservable<Unit> CreateNewCardObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(() => CreateNewCard()), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Unlike CanCreateGuest, an empty card fails here, because the card is what gets
        /// registered.
        /// </summary>
        internal bool CanCreateNewCard(string phone, string card, string pinCode, string receivedPinCode)
        {
            if (!_validateService.Phone(phone))
            {
                return false;
            }

            if (!_validateService.Card(card))
            {
                return false;
            }

            return CanContinue(pinCode, receivedPinCode);
        }
        #endregion

        #region Helpers
        /// <summary>Проверяет введённый код на сервере Toppen, если коды отправляет Toppen (иначе код сверяет CanContinue); при ошибке показывает её и возвращает false.</summary>
        private bool IsCodeVerified()
        {
            if (_toppenConfig.UseToppenSms)
            {
                // Toppen answers 204 No Content for an accepted code; a 400 shows its body, any
                // other status a generic message, and both stop creation.
                var response = _toppenClient.VerifyCode(Phone, PinCode);

                if (response.StatusCode != HttpStatusCode.NoContent)
                {
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        _operationService.AddErrorMessage($"Ошибка при проверке кода: {response.Content}", 5.Seconds());
                        return false;
                    }

                    _operationService.AddErrorMessage("Не удалось проверить введенный код", 5.Seconds());
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any phone change clears both codes, so a code sent to an earlier number cannot be
        /// reused.
        /// </summary>
        private void OnPhoneChange(string value)
        {
            // A blank phone is replaced with the dialling prefix for the current culture; when
            // that prefix is not blank, the assignment triggers this handler again, which then
            // only clears the codes.
            if (string.IsNullOrWhiteSpace(value))
            {
                Dispatcher.Invoke(() =>
                {
                    PinCode = string.Empty;
                    ReceivedPinCode = string.Empty;
                    Phone = PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture);
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    PinCode = string.Empty;
                    ReceivedPinCode = string.Empty;
                });
            }
        }
        #endregion
    }
}
