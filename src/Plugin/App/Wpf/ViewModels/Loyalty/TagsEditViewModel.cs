/*
 * Edits the manual-category tags of one loyalty customer, who is found by card number or, if there
 * is no card, by phone. LoadCommand runs on a worker task. It fetches the manual tag catalog and
 * the customer's current tags, fills UserTags, and fills Tags with the rest of the catalog. Both
 * SourceLists feed bindable collections, and Tags is filtered live by SearchStr. The add and
 * remove commands move a tag value between the two lists. SaveCommand compares UserTags with the
 * snapshot taken at load, sends the additions and removals to the service, rolls back whatever
 * failed, then hands the final list to the onApply callback and closes the view.
 */
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ReactiveUI;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Serilog;
using DynamicData;
using Resto.Front.Api.UI;
using System.Windows.Input;
using DynamicData.Binding;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    public class TagsEditViewModel : ReactiveObject, IRoutableViewModel, IScreen
    {
        private readonly ILogger _logger;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IDialogService _dialogService;
        private readonly string _phone;
        private readonly string _card;
        private readonly Action<List<TagModel>> _onApply;
        [Reactive] public string SearchStr { get; set; }
        /// <summary>
        /// Snapshot of the customer's tags as loaded. It is written only by LoadTags, and Save
        /// diffs the edited UserTags against it.
        /// </summary>
        private List<TagModel> _userTags;

        /// <summary>
        /// Each change to SearchStr produces a new predicate, and the Filter in the constructor
        /// re-evaluates every tag in Tags against it.
        /// </summary>
        private readonly IObservable<Func<TagModel, bool>> _observableFilter;

        [Reactive] public SourceList<TagModel> UserTags { get; set; }
        [Reactive] public IObservableCollection<TagModel> UserTagsBindable { get; set; }
        [Reactive] public bool ShowNoUserTagsMessage { get; set; }
        [Reactive] public SourceList<TagModel> Tags { get; set; }
        [Reactive] public IObservableCollection<TagModel> TagsBindable { get; set; }
        [Reactive] public bool ShowNoTagsMessage { get; set; }

        /// <summary>
        /// Worker-thread methods route list changes and dialogs through this window dispatcher. It
        /// is null when HostScreen is not an AppRouterScreen.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => "ActionChoiceView";

        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ICommand AddToUserCommand { get; }
        public ICommand RemoveFromUserCommand { get; }

        public RoutingState Router { get; }

        public TagsEditViewModel(
            string phone,
            string card,
            ILogger logger,
            ISailPlayUserService sailPlayUserService,
            IDialogService dialogService,
            IViewManager viewManager,
            IScreen screen,
            Action<List<TagModel>> onApply
            )
        {
            _phone = phone;
            _card = card;
            _onApply = onApply;

            _logger = logger;
            _sailPlayUserService = sailPlayUserService;
            _dialogService = dialogService;
            ViewManager = viewManager;
            HostScreen = screen;

            LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable);
            SaveCommand = ReactiveCommand.CreateFromObservable(SaveObservable);
            AddToUserCommand = ReactiveCommand.Create<string>(AddToUserTags);
            RemoveFromUserCommand = ReactiveCommand.Create<string>(RemoveFromUserTags);

            SearchStr = string.Empty;

            // WhenAnyValue emits the current value at once. SearchStr is already an empty string
            // here, so the first predicate matches every tag, because Contains("") is true.
            _observableFilter = this.WhenAnyValue(x => x.SearchStr)
                .Select(MakeFilter);

            UserTags = new SourceList<TagModel>();
            UserTagsBindable = new ObservableCollectionExtended<TagModel>();

            // The argument 25 is the reset threshold: a change set of more than 25 items is
            // applied as one collection reset instead of item-by-item notifications.
            UserTags.Connect().Bind(UserTagsBindable, 25).Subscribe();

            Tags = new SourceList<TagModel>();
            TagsBindable = new ObservableCollectionExtended<TagModel>();

            Tags.Connect().Filter(_observableFilter).Bind(TagsBindable, 25).Subscribe();

            // These flags drive the empty-state messages and are recomputed on every count change
            // of their list.
            UserTags.CountChanged.Subscribe(x => ShowNoUserTagsMessage = !UserTags.Items.Any());

            Tags.CountChanged.Subscribe(x => ShowNoTagsMessage = !Tags.Items.Any());
        }

        /// <summary>
        /// Errors from the three observable commands reach the log only after these subscriptions
        /// are attached. They are disposed together with the supplied container.
        /// </summary>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            LoadCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);
            CloseCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);
            SaveCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);
        }

        private Func<TagModel, bool> MakeFilter(string searchStr)
        {
            // Case-insensitive substring match: for example, the search "vip" matches the tag
            // "New-VIP".
            return tag => tag.TagValue.ToLower().Contains(searchStr.ToLower());
        }

        private void AddToUserTags(string tag)
        {
            // A new Manual-category model is created instead of moving the old instance. The rest
            // of the class matches tags only by TagValue.
            UserTags.Add(new TagModel {TagValue = tag, TagCategory = TagCategoryName.Manual});
            Tags.Remove(Tags.Items.FirstOrDefault(t => t.TagValue == tag));
        }

        private void RemoveFromUserTags(string tag)
        {
            // Mirror of AddToUserTags: the value leaves UserTags and returns to the available list
            // as a fresh Manual tag.
            UserTags.Remove(UserTags.Items.FirstOrDefault(t => t.TagValue == tag));
            Tags.Add(new TagModel {TagValue = tag, TagCategory = TagCategoryName.Manual});
        }

        /// <summary>
        /// LoadTags runs on a thread-pool task so that the blocking service calls stay off the UI
        /// thread. Its own try/catch handles most failures before they can reach ThrownExceptions.
        /// </summary>
        public IObservable<Unit> LoadObservable() => Observable.StartAsync(() =>
            Task.Factory.StartNew(LoadTags), RxApp.MainThreadScheduler);

        public void LoadTags()
        {
            try
            {
                var manualTags = _sailPlayUserService.GetCategoryTags(TagCategoryName.Manual, false).ToList();
                if (string.IsNullOrEmpty(_card))
                {
                    this._userTags = _sailPlayUserService.GetTagsByPhone(this._phone, manualTags).ToList();
                    this.Dispatcher.Invoke(() => { UserTags.AddRange(this._userTags); });
                }
                else
                {
                    this._userTags = _sailPlayUserService.GetTags(this._card, manualTags).ToList();
                    this.Dispatcher.Invoke(() => { UserTags.AddRange(this._userTags); });
                }

                // Runs after the synchronous Invoke has filled UserTags, so the customer's tags
                // are removed from the catalog before the remaining tags are shown as available.
                manualTags.RemoveMany(UserTags.Items.ToList());
                this.Dispatcher.Invoke(() => { Tags.AddRange(manualTags); });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                this.Dispatcher.Invoke(() => { _dialogService.ShowNotification("Ошибка", "Не удалось загрузить теги пользователя", "Ок"); });
            }
        }

        public void Close()
        {
            try
            {
                // Close is started on a worker task, so the window must be closed on its own
                // dispatcher.
                Dispatcher.Invoke(() => { (HostScreen as AppRouterScreen)?.View.Close(); });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> CloseObservable() => Observable.StartAsync(() =>
            Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);

        public void Save()
        {
            try
            {
                // Changes are found by TagValue. For example, snapshot {A, B} and edited {B, C}
                // give tagsToAdd [C] and tagsToRemove [A].
                var tagsToAdd = UserTags.Items.Where(userTag =>
                            !_userTags.Any(existingTag => existingTag.TagValue == userTag.TagValue))
                        .ToList();

                var tagsToRemove = _userTags.Where(existingTag =>
                            !UserTags.Items.Any(userTag => userTag.TagValue == existingTag.TagValue))
                        .ToList();

                // Nothing changed, so the view closes without calling onApply.
                if (!tagsToAdd.Any() && !tagsToRemove.Any())
                {
                    this.Dispatcher.Invoke(() => { (HostScreen as AppRouterScreen)?.View.Close(); });
                    return;
                }

                if (tagsToAdd.Any())
                {
                    if (!_sailPlayUserService.TryAddTagsToUser(tagsToAdd.Select(x => x.TagValue).ToList(), this._phone, this._card))
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            // Rolls back a failed addition so that the list passed to onApply
                            // matches what the service accepted. The tags are not put back into
                            // the available list.
                            UserTags.RemoveMany(tagsToAdd);
                            _dialogService.ShowNotification("Ошибка", $"Не удалось добавить теги [{string.Join(", ", tagsToAdd.Select(x => x.TagValue))}] пользователю",
                                "Ок");
                        });
                    }
                }

                if (tagsToRemove.Any())
                {
                    if (!_sailPlayUserService.TryRemoveTagsFromUser(tagsToRemove.Select(x => x.TagValue).ToList(), this._phone, this._card))
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            // Rolls back a failed removal by restoring the snapshot entries to
                            // UserTags.
                            UserTags.AddRange(tagsToRemove);
                            _dialogService.ShowNotification("Ошибка", $"Не удалось удалить теги [{string.Join(", ", tagsToRemove.Select(x => x.TagValue))}] пользователя",
                                "Ок");
                        });
                    }
                }

                // Reached even after a partial failure, so onApply always receives the list left
                // after any rollbacks.
                this.Dispatcher.Invoke(() =>
                {
                    _onApply.Invoke(UserTags.Items.ToList());
                    (HostScreen as AppRouterScreen)?.View.Close();
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                // On an unexpected exception, only a general error is shown. onApply is not called
                // and the view stays open.
                this.Dispatcher.Invoke(() => { _dialogService.ShowNotification("Ошибка", "Не удалось сохранить теги пользователя", "Ок"); });
            }
        }
        /// <summary>
        /// Same worker-task pattern as LoadObservable, so the service calls in Save do not block
        /// the UI thread.
        /// </summary>
        public IObservable<Unit> SaveObservable() => Observable.StartAsync(() =>
            Task.Factory.StartNew(Save), RxApp.MainThreadScheduler);



    }
}
