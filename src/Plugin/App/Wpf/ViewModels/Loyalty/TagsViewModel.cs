/*
 * Shows the loyalty tags of a customer found by card or phone, and lets the user edit the manual
 * ones. Each command runs its work on a pool thread and replaces the Tags collection on the view's
 * dispatcher. Any non-empty list ends with a "+" entry of Unknown category, and both methods keep
 * it last. After an edit, the new list is also pushed through TagsUpdated, and the visibility
 * callback lets the owner hide while the dialog is open.
 */
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Plugin.Sdk.Wpf.ViewModels;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Windows.Threading;
using Plugin.App.Models.SailPlay;
using Plugin.App.Enums;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	public class TagsViewModel : ReactiveObject, IRoutableViewModel, IScreen
	{
		private readonly ILogger _logger;
		private readonly IViewService _viewService;
		private readonly ISailPlayUserService _sailPlayUserService;
		private readonly string _phone;
		private readonly string _card;
		/// <summary>
		/// Emits on the dispatcher thread, and only after an edit whose dialog returned a list.
		/// Loading does not publish here.
		/// </summary>
		private readonly Subject<List<TagModel>> _tagsUpdated = new Subject<List<TagModel>>();
		private readonly Action<bool> _visibilityChange;
		private readonly IOrder _order;

		public IObservable<List<TagModel>> TagsUpdated => _tagsUpdated.AsObservable();

		public TagsViewModel(ILogger logger, IViewService viewService, IViewManager viewManager, ISailPlayUserService sailPlayUserService, IOrder order, string phone, string card, IScreen screen, Action<bool> visibilityChange)
		{
			Router = new RoutingState();
			_logger = logger;
			_viewService = viewService;
			ViewManager = viewManager;
			_sailPlayUserService = sailPlayUserService;
			_order = order;
			_phone = phone;
			_card = card;
			Phone = phone;
			Card = card;
			HostScreen = screen;
			_visibilityChange = visibilityChange;

			LoadTagsCommand = ReactiveCommand.CreateFromObservable(LoadTagsObservable);
			OpenTagsEditCommand = ReactiveCommand.CreateFromObservable(OpenTagsEditObservable);

			Tags = new ObservableCollection<TagModel>();
			WindowVisible = true;
		}

		[Reactive]
		public string Phone { get; set; }

		[Reactive]
		public string Card { get; set; }

		[Reactive]
		public ObservableCollection<TagModel> Tags { get; set; }

		[Reactive]
		public bool WindowVisible { get; set; }

		public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

		public string UrlPathSegment => "ActionChoiceView";

		public IScreen HostScreen { get; }

		public IViewManager ViewManager { get; }

		public ReactiveCommand<Unit, Unit> LoadTagsCommand { get; }

		public ReactiveCommand<Unit, Unit> OpenTagsEditCommand { get; }

		public RoutingState Router { get; }

		public void InitSubscriptions(CompositeDisposable disposables)
		{
			OpenTagsEditCommand
				.ThrownExceptions
				.Subscribe(ex => {
					_logger.Error(ex, ex.Message);
				})
				.DisposeWith(disposables);

			LoadTagsCommand
				.ThrownExceptions
				.Subscribe(ex => {
					_logger.Error(ex, ex.Message);
				})
				.DisposeWith(disposables);
		}

		public void LoadTags()
		{
			try
			{
				List<TagModel> tags;

				// A null or empty Card selects lookup by phone. A null result from the service
				// becomes an empty list.
				if (string.IsNullOrEmpty(Card))
				{
					tags = _sailPlayUserService.GetTagsByPhone(_phone)?.ToList() ?? new List<TagModel>();
				}
				else
				{
					tags = _sailPlayUserService.GetTags(_card)?.ToList() ?? new List<TagModel>();
				}

				if (tags.Any())
				{
					// Ordering by the boolean puts non-manual tags first and keeps the original
					// order within each group. For example, [Manual A, Auto B, Manual C] becomes
					// [Auto B, Manual A, Manual C, +]. An empty list gets no "+".
					tags = tags.OrderBy(tag => tag.TagCategory == TagCategoryName.Manual).Append(new TagModel { TagValue = "+", TagCategory = TagCategoryName.Unknown }).ToList();
				}

				Dispatcher.Invoke(() =>
				{
					Tags = new ObservableCollection<TagModel>(tags);
				});
			}
			catch (Exception ex)
			{
				// On failure the view shows no tags rather than a stale list.
				Tags = new ObservableCollection<TagModel>();
				_logger.Error(ex, ex.Message);
			}
		}

		public IObservable<Unit> LoadTagsObservable()
		{
			return Observable.StartAsync(() => Task.Factory.StartNew(LoadTags), RxApp.MainThreadScheduler);
		}


		public void OpenTagsEdit()
		{
			try
			{
				List<TagModel> manualTags = new List<TagModel>();
				List<TagModel> userTags = new List<TagModel>();
				Dispatcher.Invoke(() =>
				{
					WindowVisible = false;
					_visibilityChange(false);
					// The finally restores both visibility settings even if the dialog throws, so
					// the window is not left hidden.
					try
					{
						manualTags = _viewService.ShowTagsEditDialog(ViewManager, _phone, _card);
					}
					finally
					{
						_visibilityChange(true);
						WindowVisible = true;
					}
				});
				// A null dialog result leaves Tags and subscribers untouched.
				if (manualTags != null)
				{
					userTags = Tags.ToList();
					// Drops the old manual tags and the "+" marker, then appends the dialog's
					// tags. For example, [Auto B, Manual A, +] with [Manual X] gives [Auto B,
					// Manual X, +]. If the result is empty, no "+" is added.
					userTags.RemoveAll(x => x.TagCategory == TagCategoryName.Manual || x.TagValue == "+");
					userTags.AddRange(manualTags);

					if (userTags.Any())
					{
						userTags.Add(new TagModel { TagValue = "+", TagCategory = TagCategoryName.Unknown });
					}

					Dispatcher.Invoke(() =>
					{
						Tags = new ObservableCollection<TagModel>(userTags);
						_tagsUpdated.OnNext(userTags);
					});
				}

			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);
			}
		}

		public IObservable<Unit> OpenTagsEditObservable()
		{
			return Observable.StartAsync(() => Task.Factory.StartNew(OpenTagsEdit), RxApp.MainThreadScheduler);
		}
	}
}
