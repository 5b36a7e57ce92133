/*
 * Shows a guest's loyalty offers for the current order in the WPF front end: favourite dishes,
 * recommended dishes, dishes payable with points, personal promotions and personal preferences.
 * Each list has a ReactiveCommand that runs a blocking loader on the task pool. Each command's
 * result is exposed through an ObservableAsPropertyHelper marshalled onto the main thread. Loaders
 * look up the guest by phone or card through GetClientData and keep results in the shared
 * LazyCache under a key tied to the order. Selecting a preference passes its code to the
 * LoyaltyViewModel on the navigation stack, which applies it as a promocode.
 */
using Clients.SailPlay.Models;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Routable view model for the offers screen; it is created per order, and its five load
    /// commands start running as soon as the constructor finishes.
    /// </summary>
    public class OffersViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly ILogger _logger;
        private readonly LazyCache.IAppCache _appCache;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly ICredentials _credentials;
        private readonly IAssortmentService _assortmentService;
        private readonly IOperationService _operationService;
        private readonly IOrder _order;
        private readonly IViewService _viewService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly ISafeExternalDataService _safeExternalDataService;

        /// <summary>
        /// Backing helpers for the read-only list properties, each fed by the matching load
        /// command's output.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IEnumerable<AddProductItem>> _favoriteDishes;
        private readonly ObservableAsPropertyHelper<IEnumerable<AddProductItem>> _recommendedDishes;
        private readonly ObservableAsPropertyHelper<IEnumerable<AddProductItem>> _dishesForPoints;
        private readonly ObservableAsPropertyHelper<IEnumerable<PreferenceItem>> _personalPreference;
        private readonly ObservableAsPropertyHelper<IEnumerable<string>> _personalPromotions;
        /// <summary>
        /// Shared token handed to every fire-and-forget command run started by this instance.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public OffersViewModel(
            ILogger logger,
            IViewService viewService,
            LazyCache.IAppCache appCache,
            ICredentials credentials,
            IAssortmentService assortmentService,
            IOrderUserService orderUserService,
            ISailPlayUserService sailPlayUserService,
            IOperationService operationService,
            IOrder order,
            IScreen screen,
            ILoyaltySailPlayService loyaltySailPlayService,
            ISafeExternalDataService safeExternalDataService
            )
        {
            _logger = logger;
            _appCache = appCache;
            _credentials = credentials;
            _assortmentService = assortmentService;
            _orderUserService = orderUserService;
            _sailPlayUserService = sailPlayUserService;
            _operationService = operationService;
            _order = order;
            _viewService = viewService;
            _loyaltySailPlayService = loyaltySailPlayService;
            HostScreen = screen;
            _safeExternalDataService = safeExternalDataService;
            // Computed once here, so IsBillOrder does not change if the order's status changes
            // later.
            IsBillOrder = IsBillOrSplit(order);
            LoadFavoriteDishesCommand = ReactiveCommand.CreateFromObservable(LoadFavoriteDishesObservable);

            LoadRecommendedDishesCommand = ReactiveCommand.CreateFromObservable(() => LoadRecommendedDishesObservable());

            LoadDishesForPointsCommand = ReactiveCommand.CreateFromObservable(() => LoadDishesForPointsObservable());

            LoadPersonalPromotionsCommand = ReactiveCommand.CreateFromObservable(() => LoadPersonalPromotionsObservable());

            LoadPersonalPreferenceCommand = ReactiveCommand.CreateFromObservable(() => LoadPersonalPreferenceObservable());

            // Takes a preference code as its parameter and produces Unit when done.
            AddPreferenceCommand = ReactiveCommand.CreateFromObservable<string, Unit>(AddPreferenceObservable);

            // Each ToProperty must be set up after its command exists; the main-thread scheduler
            // raises property changes on the UI thread even though the loaders run on the task
            // pool.
            _favoriteDishes = LoadFavoriteDishesCommand
                .ToProperty(this, x => x.FavoriteDishes, scheduler: RxApp.MainThreadScheduler);

            _recommendedDishes = LoadRecommendedDishesCommand
                .ToProperty(this, x => x.RecommendedDishes, scheduler: RxApp.MainThreadScheduler);

            _dishesForPoints = LoadDishesForPointsCommand
                .ToProperty(this, x => x.DishesForPoints, scheduler: RxApp.MainThreadScheduler);

            _personalPromotions = LoadPersonalPromotionsCommand
                .ToProperty(this, x => x.PersonalPromotions, scheduler: RxApp.MainThreadScheduler);

            _personalPreference = LoadPersonalPreferenceCommand
                .ToProperty(this, x => x.PersonalPreference, scheduler: RxApp.MainThreadScheduler);

            // Runs last so that every command and property helper is already wired before the
            // first results arrive.
            Initialize();
        }

        /// <summary>
        /// The caller owns the disposables and should call this while the view is active; the
        /// loaders catch their own errors, so these handlers log whatever still escapes a command,
        /// which ReactiveUI would otherwise pass to its default exception handler.
        /// </summary>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            LoadFavoriteDishesCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);

            LoadRecommendedDishesCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);

            LoadDishesForPointsCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);

            LoadPersonalPromotionsCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);

            LoadPersonalPreferenceCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);

            AddPreferenceCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// True for an order in Bill status, or for an order that has a parent id, which marks it
        /// as split from another order.
        /// </summary>
        private bool IsBillOrSplit(IOrder order)
        {
            Guid? parentId = order.GetParentId(_safeExternalDataService);
            // Status is read from the _order field, while the parent id comes from the argument;
            // the constructor passes the same order for both.
            return _order.Status.Equals(OrderStatus.Bill) || parentId != null;
        }

        private void Initialize()
        {
            // The five loads start together and are not awaited; each command fills its property
            // when its own task completes.
            _ = LoadDishesForPointsCommand.Execute().RunAsync(_tokenSource.Token);
            _ = LoadFavoriteDishesCommand.Execute().RunAsync(_tokenSource.Token);
            _ = LoadRecommendedDishesCommand.Execute().RunAsync(_tokenSource.Token);
            _ = LoadPersonalPromotionsCommand.Execute().RunAsync(_tokenSource.Token);
            _ = LoadPersonalPreferenceCommand.Execute().RunAsync(_tokenSource.Token);
        }

        /// <summary>
        /// Resolves to null unless the host screen is an AppRouterScreen, and AddPreference relies
        /// on it to reach the UI thread.
        /// </summary>
        public Dispatcher Dispatcher
            => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        /// <summary>
        /// Fixed segment reported to the router for this view model.
        /// </summary>
        public string UrlPathSegment => "OrdersHistoryView";

        public IScreen HostScreen { get; }

        [Reactive]
        public bool IsBillOrder { get; set; }

        public IEnumerable<AddProductItem> FavoriteDishes
        {
            get { return _favoriteDishes.Value; }
        }

        public IEnumerable<AddProductItem> RecommendedDishes
        {
            get { return _recommendedDishes.Value; }
        }

        public IEnumerable<AddProductItem> DishesForPoints
        {
            get { return _dishesForPoints.Value; }
        }

        public IEnumerable<string> PersonalPromotions
        {
            get { return _personalPromotions.Value; }
        }

        public IEnumerable<PreferenceItem> PersonalPreference
        {
            get { return _personalPreference.Value; }
        }

        public ReactiveCommand<Unit, IEnumerable<AddProductItem>> LoadFavoriteDishesCommand { get; }
        public ReactiveCommand<Unit, IEnumerable<AddProductItem>> LoadRecommendedDishesCommand { get; }
        public ReactiveCommand<Unit, IEnumerable<AddProductItem>> LoadDishesForPointsCommand { get; }
        public ReactiveCommand<Unit, IEnumerable<string>> LoadPersonalPromotionsCommand { get; }
        public ReactiveCommand<Unit, IEnumerable<PreferenceItem>> LoadPersonalPreferenceCommand { get; }
        public ReactiveCommand<string, Unit> AddPreferenceCommand { get; }

        /// <summary>
        /// Blocking loader for preferences, keyed per order and per guest; any failure is logged
        /// and gives an empty sequence.
        /// </summary>
        public IEnumerable<PreferenceItem> LoadPersonalPreference()
        {
            try
            {
                ClientData clientData = GetClientData(nameof(LoadPersonalPreference));
                string cacheKey = clientData.CacheKey;
                return _appCache.GetOrAdd(cacheKey, entry =>
                {
                    // Card check-in queries by magnetic card id; every other case queries by
                    // phone.
                    List<PreferenceItem> result = clientData.IsUseCard
                        ? _loyaltySailPlayService.GetPreference(new KeyValuePair<Clients.SailPlay.Params.UserIdParam, object>(Clients.SailPlay.Params.UserIdParam.Magnetic, clientData.Card))
                        : _loyaltySailPlayService.GetPreference(new KeyValuePair<Clients.SailPlay.Params.UserIdParam, object>(Clients.SailPlay.Params.UserIdParam.Phone, clientData.Phone));
                    if (result == null)
                    {
                        result = new List<PreferenceItem>();
                    }
                    // A non-empty list is kept for 120 seconds; an empty one expires at once, so
                    // the next call asks the service again instead of keeping an empty answer.
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(result.Any() ? 120 : 0);
                    return result;
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return Enumerable.Empty<PreferenceItem>();
            }
        }

        /// <summary>
        /// Runs the blocking loader on a task so the command does not block the UI thread.
        /// </summary>
        public IObservable<IEnumerable<PreferenceItem>> LoadPersonalPreferenceObservable()
            => Observable
                .StartAsync(() => Task.Factory.StartNew(LoadPersonalPreference), RxApp.TaskpoolScheduler);

        /// <summary>
        /// Must reach the UI thread, because it changes another view model and starts its command.
        /// </summary>
        public void AddPreference(string code)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // Takes the first LoyaltyViewModel on the stack; if there is none, the next
                    // line throws inside Invoke, the exception reaches the catch below and is
                    // logged.
                    LoyaltyViewModel loyaltyViewModel = HostScreen.Router.NavigationStack
                        .FirstOrDefault(item => item is LoyaltyViewModel) as LoyaltyViewModel;
                    loyaltyViewModel.EnteredPromocode = code;
                    // Setting EnteredPromocode before executing the command means the apply step
                    // reads the code just chosen.
                    _ = loyaltyViewModel.ApplyPromocodeCommand.Execute().RunAsync(_tokenSource.Token);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// No scheduler is given here, so the task uses the default scheduler; AddPreference itself
        /// switches to the dispatcher.
        /// </summary>
        private IObservable<Unit> AddPreferenceObservable(string code)
            => Observable
                .StartAsync(() => Task.Factory.StartNew(() => AddPreference(code)));

        /// <summary>
        /// Looks up the guest's favourite SKUs by card or phone, resolves them to menu products and
        /// keeps at most three.
        /// </summary>
        public IEnumerable<AddProductItem> LoadFavoriteDishes()
        {
            try
            {
                ClientData clientData = GetClientData(nameof(LoadFavoriteDishes));
                string cacheKey = clientData.CacheKey;
                return _appCache.GetOrAdd(cacheKey, entry =>
                {
                    string[] skus = clientData.IsUseCard ? _sailPlayUserService.GetFavoriteProducts(clientData.Card) : _sailPlayUserService.GetFavoriteProductsByPhone(clientData.Phone);
                    // GetProducts pads its output with four blank items, so Take(3) always gives
                    // exactly three entries, for example one found product followed by two blanks.
                    IEnumerable<AddProductItem> result = GetProducts(skus);
                    // The 120-second lifetime applies only when some item carries a Name;
                    // otherwise the entry expires at once and the next call reloads.
                    if (result.Any(item => item.Name != null))
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                    }
                    else
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                    }
                    // The cached value is a deferred LINQ query, so each enumeration walks the
                    // SKUs again and calls the assortment lookup again.
                    return result.Take(3);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return Enumerable.Empty<AddProductItem>();
            }
        }

        public IObservable<IEnumerable<AddProductItem>> LoadFavoriteDishesObservable()
            => Observable
                .StartAsync(() => Task.Factory.StartNew(LoadFavoriteDishes), RxApp.TaskpoolScheduler);

        /// <summary>
        /// Unlike the other dish loaders, the SKUs here come from a loyalty calculation on the
        /// current order, not from a query about the guest.
        /// </summary>
        public IEnumerable<AddProductItem> LoadRecommendedDishes()
        {
            try
            {
                ClientData clientData = GetClientData(nameof(LoadRecommendedDishes));
                string cacheKey = clientData.CacheKey;

                return _appCache.GetOrAdd(cacheKey, entry =>
                {
                    // Collects the SKUs of every reward across all possible marketing actions;
                    // rewards that are null are treated as empty. A null anywhere in the chain
                    // leaves skus null, GetProducts then throws, and the catch returns an empty
                    // sequence.
                    string[] skus = _loyaltySailPlayService.GetCalc(_order, null, null)
                        ?.PossibleMarketingActions
                        ?.SelectMany(s => s.Rewards ?? Enumerable.Empty<Reward>())?
                        .SelectMany(s => s.Skus)
                        .ToArray();
                    IEnumerable<AddProductItem> result = GetProducts(skus);
                    if (result.Any(item => item.Name != null))
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                    }
                    else
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                    }
                    // Result comes from GetProducts and already holds at least the four blanks, so
                    // Take(3) again gives three entries.
                    return result?.Take(3);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return Enumerable.Empty<AddProductItem>();
            }
        }

        public IObservable<IEnumerable<AddProductItem>> LoadRecommendedDishesObservable()
            => Observable
                .StartAsync(() => Task.Factory.StartNew(LoadRecommendedDishes), RxApp.TaskpoolScheduler);

        /// <summary>
        /// Same path as the favourites loader, but it asks the service for products the guest can
        /// buy with bonus points.
        /// </summary>
        public IEnumerable<AddProductItem> LoadDishesForPoints()
        {
            try
            {
                ClientData clientData = GetClientData(nameof(LoadDishesForPoints));
                string cacheKey = clientData.CacheKey;
                return _appCache.GetOrAdd(cacheKey, entry =>
                {
                    string[] skus = clientData.IsUseCard ? _sailPlayUserService.GetBonusProducts(clientData.Card) : _sailPlayUserService.GetBonusProductsByPhone(clientData.Phone);
                    IEnumerable<AddProductItem> result = GetProducts(skus);

                    if (result.Any(item => item.Name != null))
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                    }
                    else
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                    }

                    return result.Take(3);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return Enumerable.Empty<AddProductItem>();
            }
        }

        public IObservable<IEnumerable<AddProductItem>> LoadDishesForPointsObservable()
            => Observable
                .StartAsync(() => Task.Factory.StartNew(LoadDishesForPoints), RxApp.TaskpoolScheduler);

        /// <summary>
        /// Its cache key uses the order's first customer id, not the phone or card, and is built
        /// before GetClientData runs.
        /// </summary>
        public IEnumerable<string> LoadPersonalPromotions()
        {
            try
            {
                string cacheKey = $"{nameof(LoadPersonalPromotions)} {_order.Id} {_order.CustomerIds.FirstOrDefault()}";

                return _appCache.GetOrAdd(cacheKey, entry =>
                {
                    // Runs only when the cache has no live entry for this key.
                    ClientData clientData = GetClientData(nameof(LoadPersonalPromotions));

                    // Only each personal action's Description is kept, so the UI receives plain
                    // text lines.
                    IEnumerable<string> actions = clientData.IsUseCard ? _sailPlayUserService.GetPersonalActions(clientData.Card).Select(item => item.Description) : _sailPlayUserService.GetPersonalActionsByPhone(clientData.Phone).Select(item => item.Description);
                    if (actions.Any())
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                    }
                    else
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                        // An empty result becomes a single empty string, which gives the list one
                        // blank row; it expires at once, like the other empty results.
                        actions = actions.Append(string.Empty);
                    }

                    return actions;
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return Enumerable.Empty<string>();
            }
        }

        public IObservable<IEnumerable<string>> LoadPersonalPromotionsObservable()
            => Observable
                .StartAsync(() => Task.Factory.StartNew(LoadPersonalPromotions), RxApp.TaskpoolScheduler);

        /// <summary>
        /// Resolves the guest's phone and card from the order and picks which one to use from the
        /// check-in type; every loader calls it.
        /// </summary>
        private ClientData GetClientData(string methodName)
        {
            string phone = _orderUserService.GetUserPhone(_order);
            string card = _orderUserService.GetUserCard(_order);
            // The check-in type decides both the cache key and which service overload the loaders
            // call.
            Enums.CheckInType checkInType = _order.GetCheckinType(phone, card, _safeExternalDataService, _logger);
            string cacheKey;
            // For example, a phone check-in on the favourites loader gives the key
            // "LoadFavoriteDishes {order id} {phone}". Any other type puts the card in the key.
            if (checkInType == Enums.CheckInType.Phone)
            {
                cacheKey = $"{methodName} {_order.Id} {phone}";
            }
            else
            {
                cacheKey = $"{methodName} {_order.Id} {card}";
            }

            // IsUseCard is true only for Card check-in, and the loaders use the phone lookup
            // whenever it is false.
            return new ClientData
            {
                Phone = phone,
                Card = card,
                CacheKey = cacheKey,
                IsUseCard = checkInType == Enums.CheckInType.Card
            };
        }

        /// <summary>
        /// Maps SKUs to menu products, drops any that the assortment does not resolve, and attaches
        /// the services an item needs to add itself to the order.
        /// </summary>
        internal IEnumerable<AddProductItem> GetProducts(string[] skus)
        {
            // A null skus array makes Select throw, and the calling loader's catch turns that into
            // an empty sequence.
            return skus.Select(sku => _assortmentService.GetProductByIdentifier(sku))
                    .Where(item => item is not null)
                    .Select(item => new AddProductItem
                    {
                        Id = item.Id,
                        Name = item.Name,
                        Price = item.Price,
                        Credentials = _credentials,
                        OperationService = _operationService,
                        Order = _order,
                        ViewService = _viewService,
                        Screen = HostScreen,
                    })
                    .Append(new AddProductItem())
                    .Append(new AddProductItem())
                    .Append(new AddProductItem())
                    .Append(new AddProductItem());
        }
    }
}
