/*
 * Covers guest check-in on the order screen through the plugin started by PluginRun: the
 * Лояльность button, opening loyalty on the way to payment, scans of phone, card and QR codes, and
 * registering iiko guests in SailPlay. The static helpers here (Order, Client, Until, Users,
 * Messages, HasLoyaltyButton) are shared with the other job test classes. Windows are detected
 * only through the Открытие окна log line, because the host records openings in its message list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Clients.Payload.Client;
using Clients.Payload.Models;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Models.Configs;
using Plugin.App.Workers;
using Plugin.Sdk.Services;
using Plugin.Tests.Clients;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Tests.Jobs
{
	/// <summary>Чекин гостя на экране заказа: кнопка «Лояльность», автооткрытие при оплате, сканы телефона, карты и QR, регистрация гостя iiko в SailPlay.</summary>
	[Collection(PluginCollection.Name)]
	public sealed class CheckinJobsTests
	{
		private const string Anna = "79990000001";
		private readonly SailPlayServerFixture _server;

		public CheckinJobsTests(SailPlayServerFixture server) => _server = server;

		/// <summary>Открытый заказ с пиццей.</summary>
		internal static HostOrder Order(PluginRun run)
		{
			// Creates the order, opens it for editing and adds one pizza. The other test classes
			// rely on this one-pizza shape, for example the 500 price in the sent-order check.
			var order = run.Host.CreateOrder();
			run.Host.OpenOrder(order);
			run.Host.AddItem(order, run.Host.Product("Пицца Маргарита"));
			return order;
		}

		/// <summary>
		/// Returns null when no attached customer id matches a host client, and throws if more than
		/// one matches.
		/// </summary>
		internal static HostClient Client(PluginRun run, HostOrder order) => run.Host.Clients.SingleOrDefault(c => order.CustomerIds.Contains(c.Id));

		/// <summary>
		/// Polls every 100 ms until the condition holds or the time runs out. With the default 10 s
		/// that is roughly a hundred tries.
		/// </summary>
		internal static bool Until(Func<bool> condition, int seconds = 10)
		{
			for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
				if (condition())
					return true;
			// One last check after the deadline, so a condition that becomes true during the final
			// sleep still passes.
			return condition();
		}

		/// <summary>
		/// A new client with new endpoint state on each call, so lookups do not share state with
		/// the plugin's own clients.
		/// </summary>
		internal static UserClient Users(SailPlayServerFixture server) => new UserClient(server.Config(), new SailPlayEndpointStateService());

		/// <summary>Копия сообщений хоста и журнала плагина.</summary>
		internal static List<string> Messages(PluginRun run)
		{
			// Copies the list under its lock, so callers can enumerate a snapshot while the plugin
			// may still be adding messages.
			lock (run.Host.Messages)
				return run.Host.Messages.ToList();
		}

		/// <summary>Есть ли кнопка «Лояльность» на экране заказа.</summary>
		internal static bool HasLoyaltyButton(PluginRun run)
		{
			// Same locking as Messages, because the plugin adds and removes buttons when its
			// configuration changes.
			lock (run.Host.OrderEditButtons)
				return run.Host.OrderEditButtons.Any(b => b.Caption == "Лояльность");
		}

		/// <summary>
		/// Searches the whole log, so a window opened earlier in the same run still counts.
		/// </summary>
		private static bool Opened(PluginRun run, string viewModel) => Messages(run).Any(m => m.Contains($"Открытие окна \"{viewModel}\""));

		[Fact]
		public void LoyaltyButton_OpensActionChoice_OrLoyaltyWhenSkipAndGuest()
		{
			// With SkipActionChoice set and no guest attached, the button still opens the action
			// choice. Only once a guest is attached does it go straight to loyalty.
			using var run = new PluginRun(_server, c => c["SkipActionChoice"] = true);
			var order = Order(run);
			run.Host.PressOrderButton("Лояльность", order);
			Assert.True(Opened(run, "ActionChoiceViewModel"));
			Assert.False(Opened(run, "LoyaltyViewModel"));

			run.Host.SetClient(order, run.Host.AddClient("Анна", Anna));
			run.Host.PressOrderButton("Лояльность", order);
			Assert.True(Opened(run, "LoyaltyViewModel"));
		}

		[Fact]
		public void NavigatingToPayment_AutoShowsLoyaltyOnlyWhenEnabledAndNotBilled()
		{
			// Default configuration leaves AutoShowLoyalty off, so navigating to payment opens
			// nothing.
			using (var off = new PluginRun(_server))
			{
				off.Host.NavigateToPayment(Order(off));
				Assert.False(Opened(off, "ActionChoiceViewModel"));
			}
			using var run = new PluginRun(_server, c => c["AutoShowLoyalty"] = true);
			var billed = Order(run);
			// A bill is printed first: a billed order must not trigger the auto-show, while the
			// fresh unbilled order on the next line does.
			run.Host.PrintBill(billed);
			run.Host.NavigateToPayment(billed);
			Assert.False(Opened(run, "ActionChoiceViewModel"));

			run.Host.NavigateToPayment(Order(run));
			Assert.True(Opened(run, "ActionChoiceViewModel"));
		}

		[Fact]
		public void ScanPhone_AttachesSailPlayGuestWithTagsComment()
		{
			using var run = new PluginRun(_server);
			// The comment product is added before the order, so the plugin can find it by number
			// and write the guest's tags into it.
			run.Host.AddProduct("Комментарий SailPlay", "13579024680135790123", 0m);
			var order = Order(run);

			Assert.True(run.Host.ScanBarcode(order, Anna));

			var client = Client(run, order);
			Assert.Equal("Анна", client.Name);
			Assert.Equal("1000000001", client.CardNumber);
			var comment = order.ItemList.OfType<HostProductItem>().Single(i => i.Product.Number == "13579024680135790123");
			Assert.Contains("VIP", comment.Comment);

			// Scanning the same guest's card number on a second order reuses the iiko client
			// created by the phone scan, leaving one client in total.
			Assert.True(run.Host.ScanBarcode(Order(run), "1000000001"));
			Assert.Single(run.Host.Clients);
		}

		[Fact]
		public void ScanUnknownPhone_RegistersOnlyWithAutoRegistration()
		{
			// A new phone that the stand does not know. The first run refuses it, and only the run
			// with AutoRegistrationEnabled creates the guest.
			var phone = UserClientTests.NewPhone();
			using (var run = new PluginRun(_server))
			{
				var order = Order(run);
				Assert.False(run.Host.ScanBarcode(order, phone));
				Assert.Contains("Ошибка: Гость не найден в SailPlay.", Messages(run));
				Assert.Empty(order.CustomerIds);
			}
			using (var run = new PluginRun(_server, c => c["AutoRegistrationEnabled"] = true))
			{
				var order = Order(run);
				Assert.True(run.Host.ScanBarcode(order, phone));
				Assert.NotNull(Client(run, order));
			}
			// Registration is confirmed on the stand itself, not only by the host having a client.
			Assert.Equal(ResponceStatus.Ok, Users(_server).GetUserInfo(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone), 10, 0).Data.Status);
		}

		[Fact]
		public void Scan_WithSailPlayUnreachable_AttachesNobody()
		{
			// Port 1 on localhost gives an unreachable SailPlay, so the plugin must report the
			// lookup failure and attach no one.
			using var run = new PluginRun(_server, c => c["FirstSailPlayAccount"]["Server"] = "https://localhost:1");
			var order = Order(run);
			Assert.False(run.Host.ScanBarcode(order, UserClientTests.NewPhone()));
			Assert.Contains("Ошибка: Не удалось получить информацию о госте.", Messages(run));
			Assert.Empty(order.CustomerIds);
		}

		[Fact]
		public void QuickCheckinQr_AttachesGuestAppliesPromocodeAndOpensLoyalty()
		{
			using var run = new PluginRun(_server);
			var order = Order(run);
			// The s_p: prefix marks a quick check-in QR. A body that is not JSON gives exactly one
			// warning line.
			Assert.False(run.Host.ScanBarcode(order, "s_p:не json"));
			Assert.Single(Messages(run), "Предупреждение: Отсканирован некорректный qr-код");

			// Окно под Mono не открывается: обработка идёт до вызова диалога, поэтому результат скана не проверяется.
			run.Host.ScanBarcode(order, "s_p:{\"gst\":{\"p_n\":\"79990000002\"},\"p_code\":\"SALE10\"}");

			Assert.Equal("Борис", Client(run, order).Name);
			// The p_code field of the QR is applied as the order's promocode, next to the guest
			// from gst.p_n.
			Assert.Contains("SALE10", order.ExternalData["promocodes"].Value);
			Assert.True(Opened(run, "LoyaltyViewModel"));
		}

		[Fact]
		public void ToppenQr_TakesQuickCheckinFromPayloadService()
		{
			using var run = new PluginRun(_server);
			// An edqr: key whose payload is stored in the payload service beforehand. Scanning the
			// key makes the plugin fetch the check-in from there.
			var key = "edqr:" + Guid.NewGuid().ToString("N");
			var payload = new SetPayloadModel { Expiration = 60, Payload = JObject.Parse("{\"gst\":{\"p_n\":\"" + Anna + "\"}}") };
			new PayloadClient(_server.Toppen()).SetInfoAsync(key, payload, 10).GetAwaiter().GetResult();
			var order = Order(run);

			Assert.True(run.Host.ScanBarcode(order, key));

			Assert.Equal("Анна", Client(run, order).Name);
			Assert.True(Opened(run, "LoyaltyViewModel"));
		}

		[Fact]
		public void GuestsAttachedInIikoToTwoOrders_AreEachRegisteredInSailPlayWithAutoTag()
		{
			using var run = new PluginRun(_server, c => c["AutoRegistrationEnabled"] = true);
			// Two new phones, each attached to its own order through SetClient. Registration then
			// happens in the background, so each check polls the stand.
			var guests = new[] { "Вера", "Глеб" }.ToDictionary(name => name, name => UserClientTests.NewPhone());
			foreach (var guest in guests)
				run.Host.SetClient(Order(run), run.Host.AddClient(guest.Key, guest.Value));

			foreach (var guest in guests)
			{
				var id = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, guest.Value);
				Assert.True(Until(() => Users(_server).GetUserInfo(id, 10, 0).Data.Status == ResponceStatus.Ok));
				// The auto-registration tag must be present on each guest, not just on the last
				// one attached.
				Assert.True(Until(() => Users(_server).GetUserTags(id, new List<string> { "Registration Platform Plugin Auto" }).Data?.Events.Any() == true));
				// The SailPlay first name must be taken from the iiko client name given to
				// AddClient.
				Assert.Equal(guest.Key, Users(_server).GetUserInfo(id, 10, 0).Data.FirstName);
			}
		}

		[Fact]
		public void PluginDisabled_RemovesLoyaltyButtonAndScansStandDown_EnabledBringsItBack()
		{
			using var run = new PluginRun(_server);
			var configs = run.Container.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
			// Reads the current remote configuration, changes only PluginDisabled, and pushes the
			// whole serialized object through the terminal stand as a new configuration.
			void Switch(bool disabled)
			{
				var config = configs.Get();
				config.PluginDisabled = disabled;
				run.Terminal.UpdateConfiguration(JsonConvert.SerializeObject(config));
			}

			Switch(true);
			Assert.True(Until(() => !HasLoyaltyButton(run)));
			Thread.Sleep(600);
			var order = Order(run);
			// While disabled, both the direct scan and the worker pass on the check-in key must
			// leave the order without a customer.
			Assert.False(run.Host.ScanBarcode(order, Anna));
			order.ExternalData["lorneno.iikowaiter.checkinscannedvalue"] = (Anna, false);
			run.Container.Resolve<CheckInWorker>().Elapsed();
			Assert.Empty(order.CustomerIds);

			Switch(false);
			// Turning the plugin back on must restore the button that the disable had removed.
			Assert.True(Until(() => HasLoyaltyButton(run)));
		}

		[Fact]
		public void TestExternalDataButton_SetsAndDeletesDebugKeyOnNewestOrder()
		{
			using var run = new PluginRun(_server);
			// This order is the newest one when the menu button is pressed, so the debug key lands
			// on it.
			var order = Order(run);
			try
			{
				run.Host.PressPluginsMenuButton("Тест ExternalData");
			}
			catch (MissingMethodException)
			{
				// Окно с итогом под Mono не открывается.
			}
			// The log proves that the key was set on this order. The next check proves it was
			// deleted again afterwards.
			Assert.Contains(Messages(run), m => m.Contains($"Нажатие #1. Order [1:{order.Id}], установлен ключ \"debug.external.public1\""));
			Assert.DoesNotContain("debug.external.public1", order.ExternalData.Keys);
		}
	}
}
