/*
 * Backs the SailPlay plugin settings window. It loads the plugin configuration from
 * RemoteConfigurationService into bindable properties, lets the user edit them, and writes them
 * back on save. The constructor builds the commands, sends load, save and order-settings
 * exceptions to the log, and starts LoadCommand at once, so the fields fill in after construction
 * returns. The loaded object is kept in _config and shared: saving and the order-handling dialog
 * both change that object in place, so neither can run before loading has set it. Each command
 * body runs as a Task, and any touch of the window goes through the view's Dispatcher.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api.UI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно настройки плагина Sail play
    /// </summary>
    public class SailPlayConfiguratorViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        private readonly IDialogService _dialogService;
        private readonly ILogger _logger;
        private readonly IViewManager _viewManager;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private SailPlayPluginConfig _config;

        /// <summary>
        /// Null when HostScreen is not an AppRouterScreen; CloseCommandHandle and SaveConfig call
        /// Invoke on it directly, so both rely on such a host.
        /// </summary>
        private Dispatcher Dispatcher =>
            (HostScreen as AppRouterScreen)?.View.Dispatcher;

        /// <summary>
        /// Holds the four commands and the three exception subscriptions built in the constructor.
        /// </summary>
        private readonly CompositeDisposable _compositeDisposable = new CompositeDisposable();
        
        /// <summary>
        /// Its token goes to the load, close and order-settings tasks and to the first load run;
        /// the save task is started without it.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        
        public SailPlayConfiguratorViewModel(
            ILogger logger,
            IDialogService dialogService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IViewManager viewManager,
            IScreen screen)
        {
            _configurationService = configurationService;
            _dialogService = dialogService;
            HostScreen = screen;
            _viewManager = viewManager;
            _logger = logger;

            // Each command wraps a method that builds its observable, so the handler is called
            // only when the command executes.
            LoadCommand = ReactiveCommand.CreateFromObservable(LoadCommandHandle).DisposeWith(_compositeDisposable);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseCommandHandle).DisposeWith(_compositeDisposable);
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfigObservable).DisposeWith(_compositeDisposable);

            OpenOrderHandlingSettingsCommand =
                ReactiveCommand.CreateFromObservable(OpenOrderHandlingSettings).DisposeWith(_compositeDisposable);
            
            // Subscribing to ThrownExceptions keeps ReactiveUI from passing failures of these
            // commands to RxApp.DefaultExceptionHandler; here they are only written to the log.
            LoadCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(_compositeDisposable);
            SaveConfigCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(_compositeDisposable);
            OpenOrderHandlingSettingsCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(_compositeDisposable);
            
            // Execute is cold until subscribed; RunAsync subscribes, so loading starts here, and
            // the constructor does not wait for it.
            LoadCommand.Execute().RunAsync(_tokenSource.Token);
        }
        
        /// <summary>
        /// Runs CloseView on the window's dispatcher from a background task, since the window can
        /// only be closed on its own UI thread.
        /// </summary>
        private IObservable<Unit> CloseCommandHandle()
        {
            return Observable.StartAsync(
                () => System.Threading.Tasks.Task.Factory.StartNew(
                    () =>          
                    {
                        Dispatcher.Invoke(CloseView);
                    }, _tokenSource.Token),
                RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Command failures are logged at Information level with the exception message as the
        /// template, and nothing is shown to the user.
        /// </summary>
        private void WriteExceptionToLog(Exception ex)
        {
            _logger?.Information(ex, ex.Message);
        }


        #region Properties

        /// <summary>
        /// Server
        /// </summary>
        [Reactive]
        public string Server { get; set; }

        /// <summary>
        /// PinCode
        /// </summary>
        [Reactive]
        public string PinCode { get; set; }

        /// <summary>
        /// StoreDepartmentId
        /// </summary>
        [Reactive]
        public string StoreDepartmentId { get; set; }

        /// <summary>
        /// StoreDepartmentKey
        /// </summary>
        [Reactive]
        public string StoreDepartmentKey { get; set; }

        /// <summary>
        /// IsBonusesUse
        /// </summary>
        [Reactive]
        public bool IsBonusesUse { get; set; }

        /// <summary>
        /// PrintAdditionalInformation
        /// </summary>
        [Reactive]
        public bool PrintAdditionalInformation { get; set; }

        /// <summary>
        /// AutoShowLoyalty
        /// </summary>
        [Reactive]
        public bool AutoShowLoyalty { get; set; }

        /// <summary>
        /// RegistrationEnabled
        /// </summary>
        [Reactive]
        public bool RegistrationEnabled { get; set; }
        
        /// <summary>
        /// SkipActionChoice
        /// </summary>
        [Reactive]
        public bool SkipActionChoice { get; set; }

        /// <summary>
        /// RangeCountCharCardNumber
        /// </summary>
        [Reactive]
        public string RangeCountCharCardNumber { get; set; }

        /// <summary>
        /// Теги для поиска гостей SailPlay
        /// </summary>
        [Reactive]
        public string TagsList { get; set; }

        /// <summary>
        /// DarkMode
        /// </summary>
        [Reactive]
        public bool DarkMode { get; set; }

        /// <summary>
        /// IsAcceptManualCheckIn
        /// </summary>
        [Reactive]
        public bool IsAcceptManualCheckIn { get; set; }

        /// <summary>
        /// Добавлять штрихкод номенклатуры при формирования запроса
        /// </summary>
        [Reactive]
        public bool SendNomenclatureById { get; set; }

        /// <summary>
        /// HideLoyaltyButton
        /// </summary>
        [Reactive]
        public bool HideLoyaltyButton { get; set; }

        /// <summary>
        /// SelfCheckInEnabled
        /// </summary>
        [Reactive]
        public bool SelfCheckInEnabled { get; set; }

        /// <summary>
        /// PluginDisabled
        /// </summary>
        [Reactive]
        public bool PluginDisabled { get; set; }
        
        /// <summary>
        /// SelfCheckinQrTemplate
        /// </summary>
        [Reactive]
        public string SelfCheckinQrTemplate { get; set; }

        #endregion

        #region Commands

        public ReactiveCommand<Unit, Unit> OpenOrderHandlingSettingsCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        /// <summary>
        /// OpenOrderHandlingSettings
        /// </summary>
        private IObservable<Unit> OpenOrderHandlingSettings()
        {
            // Opens the order-sending parameters dialog with the view manager passed as a named
            // Autofac parameter. It then rereads the configuration through Get and copies only the
            // four order-handling rule values into _config. Other fields of _config and the edits
            // held in this window's properties are left alone, so the new rules become part of
            // what SaveConfig writes later. Needs LoadCommand to have set _config first.
            return Observable.StartAsync(
                () => System.Threading.Tasks.Task.Factory.StartNew(
                    () =>              
                    {
                        _dialogService.ShowDialog<OrderSendParametersViewModel>(
                            ProcessAttachingType.Custom,
                            null,
                            new NamedParameter("viewManager", _viewManager)
                            );

                        var newConfig = _configurationService.Get();
                        _config.OrderHandlingRule.SendingHallOrders = newConfig.OrderHandlingRule.SendingHallOrders;
                        _config.OrderHandlingRule.SendingDeliveryOrders = newConfig.OrderHandlingRule.SendingDeliveryOrders;
                        _config.OrderHandlingRule.SendingDeliveryWithoutSource =
                            newConfig.OrderHandlingRule.SendingDeliveryWithoutSource;
                        _config.OrderHandlingRule.SourcesForSendig = newConfig.OrderHandlingRule.SourcesForSendig;
                    }, _tokenSource.Token),
                RxApp.MainThreadScheduler);
        }
        
        /// <summary>
        /// LoadCommandHandle
        /// </summary>
        private IObservable<Unit> LoadCommandHandle()
        {
            return Observable.StartAsync(
                () => System.Threading.Tasks.Task.Factory.StartNew(
                    () =>              
                    {
                        // Every later step reads and edits the object stored here.
                        _config = _configurationService.Load();
                        // Only the first SailPlay account is shown and edited by this window.
                        Server = _config.FirstSailPlayAccount.Server;
                        PinCode = _config.FirstSailPlayAccount.PinCode;
                        StoreDepartmentId = _config.FirstSailPlayAccount.StoreDepartmentId;
                        StoreDepartmentKey = _config.FirstSailPlayAccount.StoreDepartmentKey;
                        // Tags are shown as one comma-joined string, e.g. ["vip", "new"] becomes
                        // "vip,new"; a null list shows as an empty string. SaveConfig splits this
                        // string back into a list.
                        TagsList = string.Join(",", _config.TagList ?? Enumerable.Empty<string>());
                        RangeCountCharCardNumber = _config.RangeCountCharCardNumber;
                        IsBonusesUse = _config.IsBonusesUse;
                        PrintAdditionalInformation = _config.PrintAdditionalInformation;
                        AutoShowLoyalty = _config.AutoShowLoyalty;
                        DarkMode = _config.DarkMode;
                        IsAcceptManualCheckIn = _config.IsAcceptManualCheckIn;
                        RegistrationEnabled = _config.RegistrationEnabled;
                        HideLoyaltyButton = _config.HideLoyaltyButton;
                        SendNomenclatureById = _config.SendNomenclatureById;
                        PluginDisabled = _config.PluginDisabled;
                        SkipActionChoice = _config.SkipActionChoice;
                        SelfCheckInEnabled = _config.SelfCheckInEnabled;
                        SelfCheckinQrTemplate = _config.SelfCheckinQrTemplate;
                    }, _tokenSource.Token),
                RxApp.MainThreadScheduler);
        }

        
        /// <summary>
        /// Сохранить
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                // The pattern by itself matches digits alone or two digit runs joined by one dash:
                // "16" and "12-19" match, "12 - 19" and "a-5" do not. Both sides may be empty, so
                // an empty string and a lone "-" also match.
                var validator = new RangeCountCharValidator(@"^[\d]*$|^[\d]*-[\d]*$");

                var validationResult = validator.Validate(RangeCountCharCardNumber);
                
                // Validation comes before the permission check, so a malformed range is reported
                // even to a non-admin, and _config is not changed on either early return.
                if (!validationResult.IsValid)
                {
                    _dialogService.ShowNotification("Ошибка",
                        "Не корректно указана настройка количества символов для номера карты " + RangeCountCharCardNumber + ", допустимы только цифры, диапазон указывается через '-'",
                        "Назад");
                    return;
                }
                
                // Checked at save time; without admin rights the edits stay only in the properties
                // and _config is untouched.
                if (!_viewManager.CheckAdminPermission())
                {
                    _dialogService.ShowNotification("Ошибка",
                        "Для сохранения данных необходимо использовать пин код пользователя с правами администратора.",
                        "Назад");
                    return;
                }

                try
                {
                    // Properties are copied into the object loaded earlier, so fields this window
                    // does not show, such as the order-handling rules, keep their values.
                    _config.FirstSailPlayAccount.Server = Server;
                    _config.FirstSailPlayAccount.PinCode = PinCode;
                    _config.FirstSailPlayAccount.StoreDepartmentId = StoreDepartmentId;
                    _config.FirstSailPlayAccount.StoreDepartmentKey = StoreDepartmentKey;
                    _config.SelfCheckInEnabled = SelfCheckInEnabled;
                    _config.SelfCheckinQrTemplate = SelfCheckinQrTemplate;
                    _config.RangeCountCharCardNumber = RangeCountCharCardNumber;
                    // Splits on commas and drops empty pieces without trimming: "vip,,new" gives
                    // ["vip","new"], while "vip, new" gives ["vip"," new"]. A null TagsList saves
                    // an empty list.
                    _config.TagList = TagsList?.Split(new[] {','},StringSplitOptions.RemoveEmptyEntries).ToList() ?? Enumerable.Empty<string>().ToList();
                    _config.IsBonusesUse = IsBonusesUse;
                    _config.PrintAdditionalInformation = PrintAdditionalInformation;
                    _config.AutoShowLoyalty = AutoShowLoyalty;
                    _config.RegistrationEnabled = RegistrationEnabled;
                    _config.DarkMode = DarkMode;
                    _config.IsAcceptManualCheckIn = IsAcceptManualCheckIn;
                    _config.HideLoyaltyButton = HideLoyaltyButton;
                    _config.SendNomenclatureById = SendNomenclatureById;
                    _config.PluginDisabled = PluginDisabled;
                    _config.SkipActionChoice = SkipActionChoice;
                          
                    _configurationService.Save(_config);
                    
                    // After a successful save the user is notified first, and the window is then
                    // closed through its dispatcher because this code runs on a background task.
                    _dialogService.ShowNotification("Настройка завершена успешно".ToUpper(),
                        "Теперь вы можете использовать возможности системы лояльности SailPlay на iiko", "хорошо".ToUpper());
                    Dispatcher.Invoke(() => ((Window) (HostScreen as AppRouterScreen).View).Close());
                }
                catch (Exception ex)
                {
                    // Failures while copying or saving are logged and also shown to the user with
                    // the exception message.
                    _logger.Error(ex, "Ошибка при сохранении конфигурации", ex.Message);
                    _dialogService.ShowNotification("Ошибка", "Не удалось сохранить настройки: " + ex.Message, "Назад");
                }
            }
            catch (Exception ex)
            {
                // Errors from validation, the permission check or the notifications themselves end
                // up here and are only logged.
                _logger.Error(ex, ex.Message);
            }
        }
        
        /// <summary>
        /// Сохранить
        /// </summary>
        private IObservable<Unit> SaveConfigObservable()
        {
            // Runs SaveConfig on a task and completes when it returns; SaveConfig catches its own
            // errors, so this command's ThrownExceptions sees none from it.
            return Observable.StartAsync(
                () => System.Threading.Tasks.Task.Factory.StartNew(SaveConfig),
                RxApp.MainThreadScheduler);
        }
        #endregion

        #region Implementation of IScreen

        /// <summary>
        /// Path
        /// </summary>
        public string UrlPathSegment { get; }

        /// <summary>
        /// RoutingState
        /// </summary>
        public IScreen HostScreen { get; }

        #endregion

        /// <summary>
        /// Must run on the view's dispatcher thread; CloseCommandHandle calls it through
        /// Dispatcher.Invoke. Does nothing when HostScreen is not an AppRouterScreen.
        /// </summary>
        private void CloseView()
        {
            (HostScreen as AppRouterScreen)?.View.Close();
        }
    }
}
