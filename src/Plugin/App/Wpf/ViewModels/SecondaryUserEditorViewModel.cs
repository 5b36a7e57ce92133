/*
 * Backs a registration form for the guest of an order: the user enters name, gender and birth
 * date, then either saves them to SailPlay or skips. Save reads the phone of the order's guest and
 * sends the data through the SailPlay user service. It opens the loyalty view only if a reply
 * comes back with status Ok. NotSave opens the loyalty view directly. Both run on background tasks
 * and navigate through the view's Dispatcher. Birth date input is rewritten to yyyy-MM-dd as it
 * changes, or cleared if it cannot be parsed.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;
using WindowOptions = Plugin.App.Models.WindowOptions;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Регистрация гостя
    /// </summary>
    public class SecondaryUserEditorViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        private readonly IViewService _viewService;
        private readonly IOperationService _operationService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOrder _order;
        
        public SecondaryUserEditorViewModel(
            ILogger logger, 
            IViewService viewService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IViewManager viewManager,
            IOrder order,
            IScreen screen)
        {
            HostScreen = screen;
            ViewManager = viewManager;
            _logger = logger;
            _viewService = viewService;
            _operationService = operationService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _order = order;
            // Gender defaults to male, so Save sends Gender.Male unless the user changes it.
            IsMale = true;
            
            SaveCommand = ReactiveCommand.CreateFromObservable(SaveObservable);
            NotSaveCommand = ReactiveCommand.CreateFromObservable(NotSaveObservable);
            
            // WhenAnyValue emits the current value on subscribe, so OnBirthDateChange runs once
            // here with null. Null fails to parse and maps to null, which equals the old value, so
            // no dispatcher call happens during construction.
            _disposables = new CompositeDisposable {
                SaveCommand.ThrownExceptions.Subscribe(ex => {
                    _logger.Error(ex, ex.Message);
                }),
                NotSaveCommand.ThrownExceptions.Subscribe(ex => {
                    _logger.Error(ex, ex.Message);
                }),
                this.WhenAnyValue(vm => vm.BirthDate).Subscribe(OnBirthDateChange)
            };
        }

        /// <summary>
        /// Имя
        /// </summary>
        [Reactive]
        public string FirstName { get; set; }

        /// <summary>
        /// Фамилия
        /// </summary>
        [Reactive]
        public string LastName { get; set; }

        /// <summary>
        /// Отчество
        /// </summary>
        [Reactive]
        public string MiddleName { get; set; }
        
        /// <summary>
        /// IsMale
        /// </summary>
        [Reactive]
        public bool IsMale { get; set; }

        /// <summary>
        /// BirthDate
        /// </summary>
        [Reactive]
        public string BirthDate { get; set; }

        /// <summary>
        /// Dereferences View without a null check, so it needs HostScreen to be an AppRouterScreen
        /// with a view.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        #region Implementation of IScreen

        /// <summary>
        /// Path
        /// </summary>
        public string UrlPathSegment => "GuestCheckinView";

        /// <summary>
        /// RoutingState
        /// </summary>
        public IScreen HostScreen { get; }

        /// <summary>
        /// ViewManager
        /// </summary>
        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        
        public ReactiveCommand<Unit, Unit> NotSaveCommand { get; }

        /// <summary>
        /// Exceptions from the phone lookup, the update or navigation are caught and logged, so
        /// SaveCommand does not fault from them.
        /// </summary>
        public void Save()
        {
            try
            {
                var phone = _orderUserService.GetUserPhone(_order);
                var userDataResponse =
                    _sailPlayUserService.UpdateUserDataByPhone(phone, BirthDate, LastName, FirstName, MiddleName, IsMale ? Gender.Male : Gender.Female);
            
                // A null reply or a non-Ok status ends quietly, and the user stays on this form
                // with no message.
                if (userDataResponse == null)
                {
                    return;
                }

                if (userDataResponse.Status != ResponceStatus.Ok)
                {
                    return;
                }
            
                // Navigation touches the UI, so it is marshalled onto the window's dispatcher from
                // the background task.
                Dispatcher.Invoke(() =>
                {
                    _viewService.NavigateToLoyalty(HostScreen, ViewManager, _operationService, _order,  new WindowOptions());
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> SaveObservable()
        {
            return Observable.StartAsync(
                () => System.Threading.Tasks.Task.Factory.StartNew(Save),
                RxApp.MainThreadScheduler); 
        }
        
        /// <summary>
        /// Skips the update and goes straight to the loyalty view with default window options.
        /// </summary>
        public void NotSave()
        {
            try
            {
               Dispatcher.Invoke(() =>
                {
                    _viewService.NavigateToLoyalty(HostScreen, ViewManager, _operationService, _order,  new WindowOptions());
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> NotSaveObservable()
        {
            return Observable.StartAsync(
                () => System.Threading.Tasks.Task.Factory.StartNew(NotSave),
                RxApp.MainThreadScheduler); 
        }

        /// <summary>
        /// Parses with the current culture and rewrites the value, e.g. "05.03.1990" under a
        /// day-first culture becomes "1990-03-05"; text that fails to parse becomes null. Setting
        /// BirthDate fires this handler again with the formatted string, which parses back to the
        /// same text, so the loop stops after one round.
        /// </summary>
        private void OnBirthDateChange(string value)
        {
            string newValue = value;
            if(DateTime.TryParse(value, out var result))
            {
                newValue = result.ToString("yyyy-MM-dd");
            }
            else
            {
                newValue = null;
            }

            if (newValue != value)
            {
                Dispatcher.Invoke(()=> BirthDate = newValue);  
            }
        }
        #endregion
    }
}
