/*
 * Shows and edits the order-sending rules of a remote plugin configuration, such as hall orders,
 * delivery orders and a list of source names. The constructor wires the commands and at once runs
 * LoadConfigCommand, which reads the configuration into _config and copies its OrderHandlingRule
 * values into bindable properties. Add and remove commands edit SourceForSendingList in memory.
 * SaveConfigCommand checks admin permission, writes the properties back into the same _config
 * object, saves it, then disposes the commands and closes the host window. CloseCommand does the
 * same closing step without saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api.UI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels {
    public class OrderSendParametersViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        /// Set by LoadConfig and changed in place by SaveConfig, so a save needs a completed load
        /// first; until then a save fails in the inner catch and shows the error dialog.
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// Holds the commands and their exception subscriptions; Close and a successful save
        /// dispose it.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public OrderSendParametersViewModel(
            ILogger logger,
            IDialogService dialogService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IViewManager viewManager,
            IScreen screen)
        {
            HostScreen = screen;
            _configurationService = configurationService;
            ViewManager = viewManager;

            _logger = logger;
            _dialogService = dialogService;

            LoadConfigCommand = ReactiveCommand.CreateFromObservable(() => LoadConfig()).DisposeWith(_disposables);
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(() => SaveConfigObservable()).DisposeWith(_disposables);
            CloseCommand = ReactiveCommand.CreateFromObservable(() => Close()).DisposeWith(_disposables);
            LoadConfigCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            SaveConfigCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            RemoveSourceCommand = ReactiveCommand.Create<string>(item => SourceForSendingList.Remove(item));
            // Enabled only while SourceForSending has non-whitespace text: "  " keeps the button
            // disabled, while "Bar" enables it.
            AddSourceCommand = ReactiveCommand.CreateFromObservable(() => AddTerminal(), this.WhenAnyValue(x => x.SourceForSending).Select(x => !string.IsNullOrWhiteSpace(x))).DisposeWith(_disposables);
            // Starts loading as soon as the view model is built, so the properties fill in without
            // any user action.
            LoadConfigCommand.Execute().RunAsync(_tokenSource.Token);
        }
        
        [Reactive] public bool SendHallOrders { get; set; }
        
        [Reactive] public bool SendDeliveryOrders { get; set; }
        
        [Reactive] public bool SendDeliveryOrdersWithoutSource { get; set; }
        
        [Reactive] public string SourceForSending { get; set; }
        
        [Reactive] public ObservableCollection<string> SourceForSendingList { get; set; }
        
        #region IRoutableViewModel

        public Dispatcher Dispatcher
        {
            get
            {
                // HostScreen must be an AppRouterScreen; Close and SaveConfig use the dispatcher
                // of its View for UI work.
                return (HostScreen as AppRouterScreen).View.Dispatcher;
            }
        }
        
        /// <summary>
        /// Gets the URL path segment.
        /// </summary>
        public string UrlPathSegment => "SailPlayConfiguratorView";

        /// <summary>
        /// Gets the host screen.
        /// </summary>
        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        #endregion

        #region Commands

        /// <summary>
        /// Загрузка настроек
        /// </summary>
        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }
        
        /// <summary>
        /// Сохранение настроек.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }

        /// <summary>
        /// Закрыть окно
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        
        public ReactiveCommand<string, Unit> RemoveSourceCommand { get; }
        
        public ReactiveCommand<Unit, Unit> AddSourceCommand { get; }

        #endregion

        public IObservable<Unit> AddTerminal()
        {
            return Observable.Start(() =>
            {
                // Duplicates are found by exact, case-sensitive string equality, so "Bar" is
                // skipped when "Bar" is listed, but "bar" is still added.
                if (!SourceForSendingList.Any(item => item == SourceForSending))
                {
                    SourceForSendingList.Add(SourceForSending);
                    
                }
                // Clearing the input after each attempt, duplicate or not, also disables
                // AddSourceCommand again.
                SourceForSending = string.Empty;
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Получение настроек текущего конфига
        /// </summary>
        public IObservable<Unit> LoadConfig()
        {
            return Observable.Start(() =>
            {
                _config = _configurationService.Get();

                SendHallOrders = _config.OrderHandlingRule.SendingHallOrders;
                SendDeliveryOrders = _config.OrderHandlingRule.SendingDeliveryOrders;
                SendDeliveryOrdersWithoutSource = _config.OrderHandlingRule.SendingDeliveryWithoutSource;
                // A null source list in the config becomes an empty collection. The whole
                // collection is replaced, so bindings see the new instance.
                SourceForSendingList = new ObservableCollection<string>(_config.OrderHandlingRule.SourcesForSendig ?? new List<string>() );
                return;
            }, RxApp.MainThreadScheduler);
        }

        public IObservable<Unit> Close()
        {
            return Observable.Start(() =>
            {
                // Disposes the commands created in the constructor before the window closes.
                _disposables?.Dispose();
                // The close call runs on the view's UI thread through its dispatcher.
                Dispatcher.Invoke(() =>(HostScreen as AppRouterScreen).View.Close());
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Запись определенных данных в текущие настройки плагина
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                // Without admin rights nothing is written, and only the error notification is
                // shown.
                if (ViewManager.CheckAdminPermission())
                {
                    try
                    {
                        _config.OrderHandlingRule.SendingHallOrders = SendHallOrders;
                        _config.OrderHandlingRule.SendingDeliveryOrders = SendDeliveryOrders;
                        _config.OrderHandlingRule.SendingDeliveryWithoutSource = SendDeliveryOrdersWithoutSource;
                        // ToList stores a separate copy, so later edits to the on-screen
                        // collection do not reach the saved config.
                        _config.OrderHandlingRule.SourcesForSendig = SourceForSendingList.ToList();

                        // The notification, disposal and closing run only if Save returns without
                        // throwing. Otherwise the inner catch shows the error, and the window
                        // stays open.
                        _configurationService.Save(_config);
                        _dialogService.ShowNotification("Настройка завершена успешно".ToUpper(), $"Настройки отправки заказов применены", "хорошо".ToUpper());
                        _disposables?.Dispose();
                        Dispatcher.Invoke(() =>(HostScreen as AppRouterScreen).View.Close());
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error(ex, ex.Message);
                        _dialogService.ShowNotification("Ошибка", "Не удалось сохранить настройки отправки заказов: " + ex.Message, "Назад");
                    }
                }
                else
                {
                    // The denial notification is shown through the view's dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        _dialogService.ShowNotification("Ошибка", "Для сохранения данных необходимо использовать пин код пользователя с правами администратора.", "Назад");
                    });
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as the permission check or
                // dispatcher access, and logs them without any dialog.
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> SaveConfigObservable()
        {
            // SaveConfig is started as a task by Task.Factory.StartNew, and the command's
            // observable completes when that task does.
            return Observable.StartAsync(() => Task.Factory.StartNew(SaveConfig), RxApp.MainThreadScheduler);
        }
    }
}
