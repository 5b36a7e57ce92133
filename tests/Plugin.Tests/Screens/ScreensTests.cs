/*
 * Runs the cashier and administrator screens through ScreenRun. Each test starts the plugin on the
 * stand with an optional configuration change, resolves view models through IViewService or
 * IDialogService over a window-less screen, then drives their properties and ReactiveCommands and
 * checks the results against the stand order and the SailPlay stand. Asynchronous loads are
 * awaited by polling with Until, and command availability is read with CanExecute. Steps that
 * would hit Dispatcher.Invoke are checked by the exception they raise or done through the services
 * they call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using Autofac;
using Autofac.Core;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using DynamicData;
using LazyCache;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.Models;
using Plugin.App.Wpf.Validators;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Tests.Clients;
using Plugin.Tests.Jobs;
using ReactiveUI;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using TerminalService.Sdk.Interfaces;
using Xunit;

namespace Plugin.Tests.Screens
{
	/// <summary>
	/// Экраны кассира и администратора: модели, как их создаёт плагин (ViewService и IDialogService над экраном окна), против стенда iiko
	/// и замены SailPlay. Под Mono метод с Dispatcher.Invoke(Action) не компилируется, поэтому такие шаги идут через службы, которые они вызывают.
	/// </summary>
	[Collection(PluginCollection.Name)]
	public sealed class ScreensTests
	{
		/// <summary>
		/// Phone of a guest the stand is expected to know already; Offers and Histories read her
		/// dishes, promotions and privileges.
		/// </summary>
		private const string Anna = "79990000001";
		/// <summary>
		/// Card of that stand guest, used without a phone by the tags editor.
		/// </summary>
		private const string AnnaCard = "1000000001";
		private readonly SailPlayServerFixture _server;

		public ScreensTests(SailPlayServerFixture server) => _server = server;

		[Fact]
		public void ActionChoice_OpensOnDialogScreen_WithRegistrationFromConfig()
		{
			// The callback sets RegistrationEnabled in the configuration JObject before the plugin
			// starts, so the view model must read it from config.
			using var run = new ScreenRun(_server, c => c["RegistrationEnabled"] = true);
			var screen = run.Screen();

			var vm = run.Resolve<IViewService>().NavigateToActionChoiceDialog(screen, run.Host.ViewManager, run.Host.Operations, run.Order);

			// Navigation must push the returned model onto the screen's router and make it the
			// current one.
			Assert.Same(vm, screen.Router.GetCurrentViewModel());
			Assert.True(((ActionChoiceViewModel)vm).RegistrationEnabled);
		}

		[Fact]
		public void GuestCheckin_ByPhoneAndByCard_AttachesGuest_AndValidatorsRejectMistakes()
		{
			using var run = new ScreenRun(_server);
			var screen = run.Screen();
			var users = run.Resolve<IOrderUserService>();
			var validate = run.Resolve<IValidateService>();

			Assert.IsType<GuestCheckinViewModel>(run.Resolve<IViewService>()
				.NavigateToGuestCheckin(screen, run.Host.ViewManager, run.Host.Operations, run.Order, _ => { }));
			// The check-in screen must be the only entry on the navigation stack, so nothing was
			// pushed before it.
			Assert.Same(screen.Router.GetCurrentViewModel(), screen.Router.NavigationStack.Single());
			var phone = UserClientTests.NewPhone();
			// The card is a fresh phone with its first two characters replaced by "5". It is
			// registered with yet another phone, so the card lookup cannot succeed through the
			// phone.
			var card = "5" + UserClientTests.NewPhone().Substring(2);
			run.Resolve<ISailPlayUserService>().CreateGuest(phone, null, RegistrationType.Handle);
			run.Resolve<ISailPlayUserService>().CreateGuest(UserClientTests.NewPhone(), card, RegistrationType.Handle);
			run.CheckIn(phone, CheckInType.Phone);
			Assert.Equal(phone, users.GetUserPhone(run.Order));
			var byCard = run.Host.CreateOrder();
			// Card check-in uses a second order, so the phone guest on the main order stays
			// untouched.
			run.CheckIn(card, CheckInType.Card, byCard);
			Assert.Equal(card, users.GetUserCard(byCard));

			// Anna's 11-digit phone and 10-character card pass; an empty phone, a four-digit phone
			// and cards of 9 and 11 characters fail.
			Assert.True(validate.Phone(Anna) && validate.Card(AnnaCard));
			Assert.False(validate.Phone(""));
			Assert.False(validate.Phone("7999"));
			Assert.False(validate.Card("123456789"));
			Assert.False(validate.Card("12345678901"));
		}

		[Fact]
		public void Registration_WithSmsCode_NewCard_AndProfile()
		{
			// The SMS path through the stand is chosen by turning UseToppenSms off in
			// ToppenConfig.
			using var run = new ScreenRun(_server, c => c["ToppenConfig"]["UseToppenSms"] = false);
			var views = run.Resolve<IViewService>();
			var users = run.Resolve<ISailPlayUserService>();
			var phone = UserClientTests.NewPhone();
			var card = "5" + phone.Substring(2);

			// Все зависимости и именованные параметры подошли; конструктор дошёл до Dispatcher.Invoke, которого нет в Mono.
			Assert.IsType<MissingMethodException>(Innermost(Assert.Throws<DependencyResolutionException>(() =>
				views.NavigateToRegistrationDialog(run.Screen(), run.Host.ViewManager, run.Host.Operations, run.Order, _ => { }))));
			// Same case for the secondary user editor: resolution gets as far as
			// Dispatcher.Invoke.
			Assert.IsType<MissingMethodException>(Innermost(Assert.Throws<DependencyResolutionException>(() =>
				views.NavigateToSecondaryUserEditor(run.Screen(), run.Host.ViewManager, run.Host.Operations, run.Order))));

			// The stand records each SMS it sends, so the code returned here can be compared with
			// the stored message text.
			var sms = run.Resolve<ISenderClient>().SendSmsCode(phone).Data;
			Assert.Equal(ResponceStatus.Ok, sms.Status);
			Assert.EndsWith(sms.SmsCode, LastSms(phone));

			var guest = users.CreateGuest(phone, null, RegistrationType.Handle);
			run.Resolve<IOrderUserService>().AddUser(run.Order, guest, CheckInType.Phone, run.Host.Operations, true);
			Assert.Equal(phone, run.Resolve<IOrderUserService>().GetUserPhone(run.Order));
			// A card is added to the guest already registered by phone, and a card lookup must
			// then return that phone.
			Assert.NotNull(users.CreateNewCard(phone, card, RegistrationType.Handle));
			Assert.Equal(phone, users.GetUserData(card).Phone);

			// Profile fields are passed as plain values, with the birth date as a yyyy-MM-dd
			// string.
			Assert.Equal(ResponceStatus.Ok, users.UpdateUserDataByPhone(phone, "1991-02-03", "Петрова", "Мария", null, Gender.Female).Status);
			Assert.Equal("Мария", users.GetUserDataByPhone(phone).FirstName);
		}

		[Fact]
		public void Loyalty_PointsWriteOff_PromocodeApplyEditAndAnonymous()
		{
			using var run = new ScreenRun(_server);
			// A 1000 steak in the order is what the stand's maximum of 100 points is computed
			// from.
			run.Host.AddItem(run.Order, run.Host.AddProduct("Стейк", "STEAK", 1000m));
			var phone = UserClientTests.NewPhone();
			run.Resolve<ISailPlayUserService>().CreateGuest(phone, null, RegistrationType.Handle);
			run.CheckIn(phone, CheckInType.Phone);
			var screen = run.Screen();
			var views = run.Resolve<IViewService>();
			var loyalty = (LoyaltyViewModel)views.NavigateToLoyalty(screen, run.Host.ViewManager, run.Host.Operations, run.Order,
				new WindowOptions { OpenKind = OpenKind.WithoutActionChoice });
			var points = run.Resolve<ILoyaltySailPlayService>();
			var promos = run.Resolve<IOrderPromocodeService>();

			var max = points.GetPointsMax(run.Order);
			Assert.Equal(100m, max);
			// Provisional points are stored per order and read back unchanged.
			points.AddProvisionalPoints(max, run.Order);
			Assert.Equal(max, points.GetProvisionalPoints(run.Order));
			loyalty.AppliedPoints = max;
			loyalty.EnteredPoints = max;
			// Entering the same amount that is already applied leaves the apply command disabled;
			// a different amount of 10 enables it.
			Assert.False(CanExecute(loyalty.ApplyPointsCommand));
			loyalty.EnteredPoints = 10;
			Assert.True(CanExecute(loyalty.ApplyPointsCommand));

			// With no promocode entered the command is disabled.
			Assert.False(CanExecute(loyalty.ApplyPromocodeCommand));
			loyalty.EnteredPromocode = "sale10";
			Assert.True(CanExecute(loyalty.ApplyPromocodeCommand));
			Assert.Equal(PromocodeStatus.Ok, promos.CheckPromocode("sale10", phone));
			promos.AddPromocode(run.Order, "sale10");
			loyalty.AppliedPromocodes = promos.GetPromocodes(run.Order);
			// Once sale10 is among the applied promocodes, entering it again no longer enables the
			// command.
			Assert.False(CanExecute(loyalty.ApplyPromocodeCommand));

			// The editor is built by the dialog service with named constructor parameters; an
			// onApply delegate that does nothing is enough here.
			var edit = run.Resolve<IDialogService>().Navigate<PromocodeEditViewModel>(run.Screen(), new NamedParameter("viewManager", run.Host.ViewManager),
				new NamedParameter("order", run.Order), new NamedParameter("phone", phone), new NamedParameter("onApply", (Action<List<PromocodeModel>>)(_ => { })));
			edit.Promocodes.AddRange(loyalty.AppliedPromocodes.Select(p => new PromocodeModel { Name = p }));
			Assert.Equal(new[] { "Скидка 10% по промокоду" }, promos.GetPromocodeInfo(loyalty.AppliedPromocodes.Single(), phone).MarketingAction.Select(a => a.Name));
			// Removing the only code empties the list, and the editor then shows its no-tags
			// message.
			edit.RemovePromocodeCommand.Execute(loyalty.AppliedPromocodes.Single());
			Assert.True(edit.ShowNoTagsMessage);
			// Writing the editor's remaining codes back to the order clears them, the same as
			// applying the edit.
			promos.SetPromocodes(run.Order, edit.Promocodes.Items.Select(p => p.Name).ToList());
			Assert.Empty(promos.GetPromocodes(run.Order));

			var anonymous = (AnonymousPromocodeViewModel)views.NavigateToAnonymousPromocode(screen, run.Host.ViewManager, run.Host.Operations, run.Order);
			anonymous.EnteredPromocode = "SALE10";
			Assert.True(CanExecute(anonymous.ApplyPromocodeCommand));
			// The order goes to bill status and the code changes, and after both the anonymous
			// apply command must be disabled.
			run.Order.Status = OrderStatus.Bill;
			anonymous.EnteredPromocode = "OLD50";
			Assert.False(CanExecute(anonymous.ApplyPromocodeCommand));
		}

		[Fact]
		public void Offers_ShowGuestDishesAndPromos_AndAddDishWithModifier()
		{
			using var run = new ScreenRun(_server);
			var coffee = run.Host.AddProduct("Кофе", "COFFEE", 150m);
			var syrups = run.Host.AddGroup("Сиропы", "SYRUPS");
			run.Host.AddProduct("Карамель", "CARAMEL", 30m, syrups);
			// Syrups become an optional group modifier of coffee with 0 to 2 pieces, which the
			// modifier dialog later picks from.
			run.Host.AddGroupModifier(coffee, syrups, 0, 2);
			run.Host.AddItem(run.Order, run.Host.AddProduct("Стейк", "STEAK", 1000m));
			run.Attach(Anna);
			var screen = run.Screen();
			var views = run.Resolve<IViewService>();

			var offers = (OffersViewModel)views.NavigateToOffers(screen.Router, screen, run.Host.Operations, run.Order);
			// The five lists load asynchronously, so the test waits until all of them are set.
			Until(() => offers.FavoriteDishes != null && offers.DishesForPoints != null && offers.RecommendedDishes != null
				&& offers.PersonalPreference != null && offers.PersonalPromotions != null);

			// Entries without a name are filtered out, leaving coffee as the only named dish for
			// points and the only named recommendation.
			Assert.Equal(new[] { "Кофе" }, offers.DishesForPoints.Select(d => d.Name).Where(n => n != null));
			Assert.Equal(new[] { "Кофе" }, offers.RecommendedDishes.Select(d => d.Name).Where(n => n != null));
			Assert.Contains(offers.FavoriteDishes, d => d.Name == "Кофе");
			Assert.Contains(offers.PersonalPreference, p => p.PromoCode == "CAKE20");
			Assert.Contains("Персональная скидка 20% на десерты", offers.PersonalPromotions);

			var dish = offers.DishesForPoints.First(d => d.Name == "Кофе");
			// Modifiers are looked up from the stand product with the offer's id, the same way the
			// screen gets them.
			var modifiers = run.Host.Operations.GetGroupModifiers(run.Host.Operations.GetProductById(dish.Id), null);
			var modify = (ModifyChangeViewModel)views.NavigateToModifyChangeDialog(screen, dish, modifiers);
			modify.ModifyItems.Single().Amount = 1;
			modify.AddedModifyCount = 1;
			// Waiting on Execute makes sure the item is in the order before it is read back.
			modify.AddModifyToOrderCommand.Execute().Wait();

			var added = run.Order.Items.OfType<IOrderProductItem>().Single(i => i.Product.Name == "Кофе");
			// The coffee line must carry the single caramel modifier picked in the dialog.
			Assert.Equal("Карамель", added.AssignedModifiers.Single().Product.Name);
		}

		[Fact]
		public void ModifyChange_CountsDefaults_AndKeepsGroupLimits()
		{
			using var run = new ScreenRun(_server);
			var cappuccino = run.Host.Product("Капучино");
			((HostGroupModifier)cappuccino.GroupModifiers.Single()).MinimumAmount = 2;
			// A second group, sugar, allows 0 to 1 pieces and has a default amount of 1, next to
			// the stand group whose minimum was raised to 2.
			var sugar = run.Host.AddGroup("Сахар", "SUGAR");
			run.Host.AddProduct("Сахар белый", "WHITE", 0m, sugar);
			run.Host.AddGroupModifier(cappuccino, sugar, 0, 1).Modifiers.Single().DefaultAmount = 1;
			// The dish is built by hand with the order and operation service the dialog needs to
			// add to the order.
			var dish = new AddProductItem { Id = cappuccino.Id, Name = cappuccino.Name, Order = run.Order, OperationService = run.Host.Operations };
			var modify = (ModifyChangeViewModel)run.Resolve<IViewService>()
				.NavigateToModifyChangeDialog(run.Screen(), dish, run.Host.Operations.GetGroupModifiers(cappuccino, null));

			modify.ModifyItems[0].Amount = 1;
			modify.AddedModifyCount = 1;
			Assert.True(CanExecute(modify.AddedModifyCommand));
			// One piece is below the raised minimum of 2, so adding a modifier is allowed but
			// adding to the order is not.
			Assert.False(CanExecute(modify.AddModifyToOrderCommand));
			modify.ModifyItems[1].Amount = 1;
			modify.AddedModifyCount = 2;
			// Two pieces meet the minimum, so this add goes into the order.
			modify.AddModifyToOrderCommand.Execute().Wait();

			// After adding, the dialog is expected to hold one item with amount 1 and a count of
			// 1.
			Assert.Equal(1, modify.AddedModifyCount);
			Assert.False(CanExecute(modify.AddedModifyCommand));
			var amounts = new List<int>();
			modify.ModifyItems.Single().WhenAnyValue(i => i.Amount).Subscribe(amounts.Add);
			modify.ModifyItems.Single().Amount = 0;
			modify.AddedModifyCount = 0;
			// WhenAnyValue emits the current value on subscribe and then each change, so the
			// sequence is 1 then 0.
			Assert.Equal(new[] { 1, 0 }, amounts);
			Assert.True(CanExecute(modify.AddModifyToOrderCommand));
			modify.AddModifyToOrderCommand.Execute().Wait();

			var added = run.Order.Items.OfType<IOrderProductItem>().Single(i => i.Product.Name == "Капучино");
			// The order line is checked for the vanilla and caramel modifiers, in that order.
			Assert.Equal(new[] { "Ваниль", "Карамель" }, added.AssignedModifiers.Select(m => m.Product.Name));
		}

		[Fact]
		public void HistoriesAndPrivileges_OfCheckedInGuest()
		{
			using var run = new ScreenRun(_server);
			var phone = UserClientTests.NewPhone();
			run.Resolve<ISailPlayUserService>().CreateGuest(phone, null, RegistrationType.Handle);
			run.CheckIn(phone, CheckInType.Phone);
			var annaOrder = run.Host.CreateOrder();
			// A second order gets Anna as an iiko client, so her privileges are read through the
			// attached client, not a SailPlay check-in.
			run.Host.SetClient(annaOrder, run.Host.AddClient("Анна", Anna));
			var screen = run.Screen();
			var views = run.Resolve<IViewService>();

			var pointsHistory = (PointsHistoryViewModel)views.NavigateToPointsHistory(screen.Router, screen, run.Order);
			var ordersHistory = (OrdersHistoryViewModel)views.NavigateToOrdersHistory(screen.Router, screen, run.Order);
			var privileges = (UserPrivilegeViewModel)views.NavigateToUserPrivilege(screen.Router, screen, annaOrder);
			// Subscribing starts each load command; the results arrive later and are awaited with
			// Until.
			pointsHistory.LoadHistoryCommand.Execute().Subscribe();
			ordersHistory.LoadHistoryCommand.Execute().Subscribe();
			privileges.LoadPrivilegeCommand.Execute().Subscribe();
			Until(() => pointsHistory.HistoryItems != null && ordersHistory.HistoryItems != null && privileges.PrivilegeItems != null);

			// Navigating three times leaves the last model, the privileges screen, on top.
			Assert.Same(privileges, screen.Router.GetCurrentViewModel());
			// The freshly created guest has a single points entry of 100 and no orders.
			Assert.Equal(100, pointsHistory.HistoryItems.Single().DeltaPoints);
			Assert.Empty(ordersHistory.HistoryItems);
			var privilege = privileges.PrivilegeItems.Single();
			Assert.Equal("Персональная скидка 20% на десерты", privilege.Description);
		}

		[Fact]
		public void TagsEditor_ForCardGuest_AddsAndRemovesManualTags()
		{
			using var run = new ScreenRun(_server);
			var users = run.Resolve<ISailPlayUserService>();
			var edit = run.Resolve<IDialogService>().Navigate<TagsEditViewModel>(run.Screen(), new NamedParameter("viewManager", run.Host.ViewManager),
				new NamedParameter("phone", null), new NamedParameter("card", AnnaCard), new NamedParameter("onApply", (Action<List<TagModel>>)(_ => { })));
			// Only manual tags are offered to the editor, and the search then narrows them.
			var manual = users.GetCategoryTags(TagCategoryName.Manual, true).ToList();
			edit.Tags.AddRange(manual);

			edit.SearchStr = "вег";
			Assert.Equal(new[] { "Веган" }, edit.TagsBindable.Select(t => t.TagValue));
			edit.AddToUserCommand.Execute("Веган");
			Assert.Equal(new[] { "Веган" }, edit.UserTags.Items.Select(t => t.TagValue));
			// A tag added to the guest leaves the search results.
			Assert.Empty(edit.TagsBindable);

			// The same tag is then added and removed through the user service by card alone, with
			// no phone.
			Assert.True(users.TryAddTagsToUser(new List<string> { "Веган" }, null, AnnaCard));
			Assert.Contains(users.GetTags(AnnaCard), t => t.TagValue == "Веган" && t.TagCategory == TagCategoryName.Manual);
			Assert.True(users.TryRemoveTagsFromUser(new List<string> { "Веган" }, null, AnnaCard));
			Assert.DoesNotContain(users.GetTags(AnnaCard), t => t.TagValue == "Веган");
		}

		[Fact]
		public void Configurator_LoadsSettings_SaveNeedsValidRangeAndAdminPin()
		{
			using var run = new ScreenRun(_server);
			var dialogs = run.Resolve<IDialogService>();
			var vm = dialogs.Navigate<SailPlayConfiguratorViewModel>(run.Screen(), new NamedParameter("viewManager", run.Host.ViewManager));
			// Settings load in the background, so the test waits until the card range appears; the
			// loaded default is "10".
			Until(() => vm.RangeCountCharCardNumber != null);
			Assert.Equal(_server.Url, vm.Server);
			Assert.Equal("10", vm.RangeCountCharCardNumber);

			// The same pattern as the configurator's range field accepts a single number or two
			// numbers joined by a dash.
			var range = new RangeCountCharValidator(@"^[\d]*$|^[\d]*-[\d]*$");
			Assert.True(range.Validate("8-12").IsValid);
			Assert.False(range.Validate("8-x").IsValid);

			// The administrator's PIN is 7777, and each CheckAdminPermission call consumes one
			// queued answer.
			run.Host.AddUser("Администратор", "7777").Permissions.Add(FrontHost.AdminPermissionCode);
			run.Host.ViewManager.Answers.Enqueue("0000");
			// Unknown PINs 0000 and 1111 are refused, and only 7777 of a user with the admin
			// permission passes.
			Assert.False(run.Host.ViewManager.CheckAdminPermission());
			run.Host.ViewManager.Answers.Enqueue("1111");
			Assert.False(run.Host.ViewManager.CheckAdminPermission());
			run.Host.ViewManager.Answers.Enqueue("7777");
			Assert.True(run.Host.ViewManager.CheckAdminPermission());
		}

		[Fact]
		public void Configurator_LoadFailure_IsLoggedNotThrown()
		{
			using var run = new ScreenRun(_server);
			// The TypedParameter replaces the container's configuration service for this model
			// only, so its load throws.
			run.Resolve<IDialogService>().Navigate<SailPlayConfiguratorViewModel>(run.Screen(), new NamedParameter("viewManager", run.Host.ViewManager),
				new TypedParameter(typeof(RemoteConfigurationService<SailPlayPluginConfig>), new UnavailableConfig(run)));

			// The wait ends either on an unhandled command error or on a plugin message with the
			// error text; an empty error list then shows the failure was only logged.
			Until(() => run.Errors.Count > 0 || CheckinJobsTests.Messages(run.Plugin).Any(m => m.Contains(UnavailableConfig.Error)));
			Assert.Empty(run.Errors);
		}

		[Fact]
		public void OrderSendRules_LoadFromConfig_AndEditSources()
		{
			// Delivery sending and one source, "Сайт", come from the configuration; hall sending
			// is not set there.
			using var run = new ScreenRun(_server, c => c["OrderHandlingRule"] = new JObject { ["SendingDeliveryOrders"] = true, ["SourcesForSendig"] = new JArray("Сайт") });
			var vm = run.Resolve<IDialogService>().Navigate<OrderSendParametersViewModel>(run.Screen(), new NamedParameter("viewManager", run.Host.ViewManager));

			Assert.True(vm.SendHallOrders && vm.SendDeliveryOrders);
			// Adding is disabled while no source name is entered.
			Assert.False(CanExecute(vm.AddSourceCommand));
			vm.SourceForSending = "Яндекс";
			vm.AddSourceCommand.Execute().Wait();
			vm.SourceForSending = "Яндекс";
			// The second add of the same name must not produce a duplicate, since the list ends
			// with a single entry.
			vm.AddSourceCommand.Execute().Wait();
			vm.RemoveSourceCommand.Execute("Сайт").Wait();
			Assert.Equal(new[] { "Яндекс" }, vm.SourceForSendingList);
			// Each add clears the input field.
			Assert.Equal("", vm.SourceForSending);
		}

		/// <summary>
		/// Blocks until the command's CanExecute observable yields its first value and returns it.
		/// </summary>
		private static bool CanExecute<TIn, TOut>(ReactiveCommand<TIn, TOut> command) => command.CanExecute.FirstAsync().Wait();

		/// <summary>
		/// Follows InnerException down to the deepest exception, such as the MissingMethodException
		/// under a DependencyResolutionException.
		/// </summary>
		private static Exception Innermost(Exception e) => e.InnerException == null ? e : Innermost(e.InnerException);

		/// <summary>
		/// Polls through the helper from the check-in job tests with a limit of 20, and fails the
		/// test if the condition never holds.
		/// </summary>
		private static void Until(Func<bool> done) => Assert.True(Jobs.CheckinJobsTests.Until(done, 20));

		/// <summary>Конфигурация, которую не удаётся загрузить (сервер недоступен).</summary>
		private sealed class UnavailableConfig : RemoteConfigurationService<SailPlayPluginConfig>
		{
			public const string Error = "Сервер конфигурации недоступен";

			/// <summary>
			/// Takes its dependencies from the running plugin's container, so only the loading
			/// behaviour differs.
			/// </summary>
			public UnavailableConfig(ScreenRun run) : base(run.Resolve<ITerminalService>(), run.Resolve<GeneralTerminalInfo>(), run.Resolve<IAppCache>(), null) { }

			protected override string ConfigFileName => "unavailable.json";

			protected override SailPlayPluginConfig GetDefaultConfig() => null;

			/// <summary>
			/// Every load throws a WebException carrying Error, which the configurator test then
			/// looks for in the plugin messages.
			/// </summary>
			public override SailPlayPluginConfig Load() => throw new WebException(Error);
		}

		private string LastSms(string phone)
		{
			using var web = new WebClient { Encoding = System.Text.Encoding.UTF8 };
			// Downloads the stand's recorded SMS for the phone as JSON and returns the text of the
			// last message.
			return JObject.Parse(web.DownloadString($"{_server.Url}/_stand/sms?phone={phone}"))["messages"].Last().ToString();
		}
	}
}
