/*
 * Lets the user review the promocodes attached to an order, remove some, and apply the rest.
 * LoadCommand fetches the codes on a pool thread and adds them to the Promocodes source list on
 * the view's dispatcher. That list drives the bound collection and the empty-list flag.
 * SaveCommand passes a copy of the remaining items to the onApply callback and closes the view;
 * CloseCommand closes it without calling back.
 */
using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using System.Windows.Input;
using Plugin.App.Interfaces;
using ReactiveUI;
using System.Collections.Generic;
using System.Reactive;
using Plugin.App.Wpf.Models;
using DynamicData;
using System.Linq;
using DynamicData.Binding;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	public class PromocodeEditViewModel : ReactiveObject, IRoutableViewModel, IScreen
	{
		private readonly IOrderPromocodeService _promocodeService;
		private readonly ILogger _logger;
		private readonly IOrder _order;
		private readonly string _phone;
		/// <summary>
		/// Receives a new list built from the remaining items on save. It runs on the dispatcher
		/// thread before the view closes.
		/// </summary>
		private readonly Action<List<PromocodeModel>> _onApply;

		public PromocodeEditViewModel(IOrder order, ILogger logger, IOrderPromocodeService promocodeService, IViewManager viewManager, IScreen screen, Action<List<PromocodeModel>> onApply, string phone = null)
		{
			_onApply = onApply;
			_order = order;
			_phone = phone;
			_logger = logger;
			_promocodeService = promocodeService;
			ViewManager = viewManager;
			HostScreen = screen;

			LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);
			CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable);
			SaveCommand = ReactiveCommand.CreateFromObservable(SaveObservable);
			RemovePromocodeCommand = ReactiveCommand.Create<string>(RemovePromocode);

			SearchStr = string.Empty;

			Promocodes = new SourceList<PromocodeModel>();
			PromocodesBindable = new ObservableCollectionExtended<PromocodeModel>();

			// When one change touches more than 25 items, the bound collection is reset in one
			// step instead of being updated item by item.
			Promocodes
				.Connect()
				.Bind(PromocodesBindable, 25)
				.Subscribe();

			// Keeps the empty-list message in step with every add or remove.
			Promocodes
				.CountChanged
				.Subscribe(x => {
					ShowNoTagsMessage = !Promocodes.Items.Any();
				});
		}

		public void InitSubscriptions(CompositeDisposable disposables)
		{
			LoadCommand
				.ThrownExceptions
				.Subscribe(ex => {
					_logger.Error(ex, ex.Message);
				})
				.DisposeWith(disposables);
			CloseCommand
				.ThrownExceptions
				.Subscribe(ex => {
					_logger.Error(ex, ex.Message);
				})
				.DisposeWith(disposables);

			SaveCommand
				.ThrownExceptions
				.Subscribe(ex => {
					_logger.Error(ex, ex.Message);
				})
				.DisposeWith(disposables);
		}

		[Reactive]
		public string SearchStr { get; set; }

		[Reactive]
		public SourceList<PromocodeModel> Promocodes { get; set; }

		[Reactive]
		public IObservableCollection<PromocodeModel> PromocodesBindable { get; set; }

		[Reactive]
		public bool ShowNoTagsMessage { get; set; }

		/// <summary>
		/// This is null when the host screen is not an AppRouterScreen. The methods below then fail
		/// inside their try blocks and only log the error.
		/// </summary>
		public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

		public string UrlPathSegment => "ActionChoiceView";

		public IScreen HostScreen { get; }

		public IViewManager ViewManager { get; }

		public ReactiveCommand<Unit, Unit> LoadCommand { get; }

		public ReactiveCommand<Unit, Unit> CloseCommand { get; }

		public ReactiveCommand<Unit, Unit> SaveCommand { get; }

		public ICommand RemovePromocodeCommand { get; }

		public RoutingState Router { get; }

		private void RemovePromocode(string promo)
		{
			// Only the first item with a matching name is removed, so a code that appears twice
			// needs one call per copy.
			Promocodes.Remove(Promocodes.Items.FirstOrDefault(p => p.Name == promo));
		}

		public IObservable<Unit> LoadObservable()
		{
			// Runs the load on a task-pool thread so the service calls stay off the UI thread. The
			// scheduler only sets where completion is observed.
			return Observable.StartAsync(() => Task.Factory.StartNew(LoadPromocodes), RxApp.MainThreadScheduler);
		}

		public void LoadPromocodes()
		{
			try
			{
				var promocodeList = _promocodeService.GetPromocodes(_order);
				List<PromocodeModel> promocodes = new List<PromocodeModel>();
				promocodeList.ForEach(promo =>
				{
					// Each code costs one more service call for its info. If the info or its
					// action list is missing, MarketingActionsNames is left null.
					promocodes.Add(new PromocodeModel
					{
						Name = promo,
						MarketingActionsNames = _promocodeService.GetPromocodeInfo(promo, _phone)?.MarketingAction?.Select(a => a.Name).ToArray()
					});
				});

				// Items are appended rather than replaced. The change is made on the view's thread
				// because the source list feeds a UI-bound collection.
				Dispatcher.Invoke(() =>
				{
					Promocodes.AddRange(promocodes);
				});
			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);
			}
		}

		public void Close()
		{
			try
			{
				Dispatcher.Invoke(() =>
				{
					(HostScreen as AppRouterScreen)?.View.Close();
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

		public void Save()
		{
			try
			{
				Dispatcher.Invoke(() =>
				{
					// The callback gets a snapshot, so later edits to Promocodes do not reach it.
					// If it throws, the view stays open and the error is logged.
					_onApply(Promocodes.Items.ToList());
					(HostScreen as AppRouterScreen)?.View.Close();
				});

			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);
			}
		}

		public IObservable<Unit> SaveObservable()
		{
			return Observable.StartAsync(() => Task.Factory.StartNew(Save), RxApp.MainThreadScheduler);
		}
	}
}
