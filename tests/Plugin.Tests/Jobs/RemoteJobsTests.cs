/*
 * Covers integrations that reach the plugin from outside the order screen: terminal service tasks
 * posted through the terminal stand, the LoyaltyExchange and GuestScreenLoyalty external
 * operations, the iikoWaiter server, nomenclature sending and terminal diagnostics. Run forces
 * AutoShowLoyalty off before any per-test change. Task posts a method with a JSON payload and
 * returns its status and parsed result. Logged counts log lines, so tests can assert how many
 * times something happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Params;
using Newtonsoft.Json.Linq;
using Plugin.App.EventsHandlers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Tests.Clients;
using RestSharp;
using Resto.Front.Api.Host;
using Server.IikoWaiter.Services;
using TerminalMonitoring.Sdk.Services;
using TerminalService.Sdk.Enums;
using Xunit;

namespace Plugin.Tests.Jobs
{
	/// <summary>Удалённые задачи и интеграции: задачи терминального сервиса, номенклатура, ВТБ, экран гостя, iikoWaiter, диагностика.</summary>
	[Collection(PluginCollection.Name)]
	public sealed class RemoteJobsTests
	{
		private const string Anna = "79990000001";
		private readonly SailPlayServerFixture _server;

		public RemoteJobsTests(SailPlayServerFixture server) => _server = server;

		/// <summary>
		/// The caller's configure runs after AutoShowLoyalty is set, so a test can still override
		/// it.
		/// </summary>
		private static PluginRun Run(SailPlayServerFixture server, Action<JObject> configure = null) =>
			new PluginRun(server, c => { c["AutoShowLoyalty"] = false; configure?.Invoke(c); });

		/// <summary>
		/// Unlike the shared helper, items are added before the order is opened, and the pizza
		/// count is a parameter (one pizza gives a 500 order).
		/// </summary>
		private static HostOrder Order(PluginRun run, decimal pizzas = 2)
		{
			var order = run.Host.CreateOrder();
			run.Host.AddItem(order, run.Host.Product("Пицца Маргарита"), pizzas);
			run.Host.OpenOrder(order);
			return order;
		}

		private static (TerminalTaskStatus Status, JObject Result) Task(PluginRun run, string method, object payload)
		{
			// A string payload is sent as it is, so a test can post malformed JSON. Any other
			// object is serialized first. The task must have a result.
			var result = run.Terminal.GetTaskResult(run.Terminal.PostTask(method, payload as string ?? JObject.FromObject(payload).ToString()));
			Assert.NotNull(result);
			return (result.Status, JObject.Parse(result.Result));
		}

		/// <summary>
		/// Counts matching lines under the list's lock, so tests can check that a message appeared
		/// exactly once or twice.
		/// </summary>
		private static int Logged(PluginRun run, string text)
		{
			lock (run.Host.Messages)
				return run.Host.Messages.Count(m => m.Contains(text));
		}

		private static JObject Vtb(PluginRun run, string operation, object request) =>
			JObject.Parse(run.Host.CallExternalOperation("LoyaltyExchange", operation, JObject.FromObject(request).ToString()));

		/// <summary>
		/// Expects exactly one attached customer with exactly one phone, and throws otherwise.
		/// </summary>
		private static string GuestPhone(PluginRun run, HostOrder order) =>
			run.Host.Clients.Single(c => c.Id == order.CustomerIdList.Single()).PhoneList.Single().Value;

		[Fact]
		public void GuestCheckinTaskAttachesGuestWritesOffAndCompletes()
		{
			using var run = Run(_server);
			var order = Order(run);

			// guest_checkin attaches the guest and writes off the requested points in one task.
			// The result carries both the write-off and the calculation.
			var (status, result) = Task(run, "guest_checkin", new { order_id = order.Id, guest_phone = Anna, bonuses_spend = 100 });

			Assert.Equal(TerminalTaskStatus.Completed, status);
			Assert.Equal(Anna, GuestPhone(run, order));
			Assert.Equal(100m, (decimal)result["write_off_result"]["bonuses_spend"]);
			// The 100 points show as a discount on the first cart position and also as the order's
			// provisional points.
			Assert.Equal(100m, (decimal)result["calc_data"]["cart"]["positions"][0]["discount_points"]);
			Assert.Equal(100m, run.Container.Resolve<ILoyaltySailPlayService>().GetProvisionalPoints(order));
		}

		[Fact]
		public void GuestCheckinTaskFailsWithoutGuestOrOrderOrOnBadPayload()
		{
			using var run = Run(_server);
			var order = Order(run);

			var unknown = Task(run, "guest_checkin", new { order_id = order.Id, guest_phone = "79990009999" });
			Assert.Equal(TerminalTaskStatus.Failed, unknown.Status);
			Assert.Equal("Не удалось получить информацию о госте, чекин не будет выполнен", (string)unknown.Result["error_message"]);
			Assert.Empty(order.CustomerIdList);

			// A missing phone, an unknown order id and an order_id that is not a GUID all fail the
			// task. No customer ends up on the order.
			Assert.Contains("Информация о госте не была передана", (string)Task(run, "guest_checkin", new { order_id = order.Id }).Result["error_message"]);
			Assert.Equal(TerminalTaskStatus.Failed, Task(run, "guest_checkin", new { order_id = Guid.NewGuid(), guest_phone = Anna }).Status);
			Assert.Equal(TerminalTaskStatus.Failed, Task(run, "guest_checkin", "{\"order_id\":\"не guid\"}").Status);
			Assert.Empty(order.CustomerIdList);
		}

		[Fact]
		public void WriteOffTaskClampsToMaximumPaymentWritesPointsOffAndWaiterSeesFavouriteDish()
		{
			using var run = Run(_server);
			var phone = PaymentJobsTests.NewGuest(run);
			var order = Order(run);
			Assert.Equal(TerminalTaskStatus.Completed, Task(run, "guest_checkin", new { order_id = order.Id, guest_phone = phone }).Status);

			Assert.Equal(TerminalTaskStatus.Failed, Task(run, "write_off_points", new { order_id = order.Id }).Status);
			Assert.Equal(TerminalTaskStatus.Failed, Task(run, "write_off_points", new { order_id = Guid.NewGuid(), bonuses_spend = 10 }).Status);
			// Of the two failures above, only the one with the unknown order logs an error
			// starting with Заказ.
			Assert.Equal(1, Logged(run, "\"write_off_points\", error message: \"Заказ"));
			// Asks for 1000 points while the new guest has 100, so the task completes with 100 and
			// a message quoting both numbers.
			var (status, result) = Task(run, "write_off_points", new { order_id = order.Id, bonuses_spend = 1000 });

			Assert.Equal(TerminalTaskStatus.Completed, status);
			Assert.Equal(100m, (decimal)result["bonuses_spend"]);
			Assert.Contains("большее количество бонусов (1000) чем доступно (100)", (string)result["message"]);
			Assert.True(run.Host.NavigateToPayment(order));
			Assert.Equal(100m, order.PaymentList.Single(p => p.Type.Name == "SailPlay").Sum);
			Assert.True(run.Host.PayAndClose(order));
			// Worked balance: 100 − 100 written off + 5% of the 900 paid after 100 points = 45.
			Assert.Equal(45m, PaymentJobsTests.Points(run, phone));

			var waiter = run.Container.Resolve<IikoWaiterServer>();
			waiter.Start("127.0.0.1", 8888);
			var next = Order(run, 1);
			// After check-in through the waiter server, the guest's purchase history yields one
			// favourite SKU, the pizza bought above.
			Assert.Equal(200, waiter.Handle(IikoWaiterOperation.CheckIn, next.Id, $"{{\"Value\":\"{phone}\"}}").StatusCode);
			Assert.Equal("101", (string)JObject.Parse(waiter.Handle(IikoWaiterOperation.Loyalty, next.Id).Body)["ProductSKUs"].Single());
		}

		[Fact]
		public void NomenclatureTaskAndMenuButtonFillSailPlayBasket()
		{
			using var run = Run(_server, c => c["SendNomenclatureById"] = true);
			var pizza = run.Host.Product("Пицца Маргарита");

			var (status, _) = Task(run, "send_sailplay_nomenclature", new { });

			Assert.Equal(TerminalTaskStatus.Completed, status);
			using (var stand = new RestClient(_server.Url))
			{
				// The stand exposes the stored basket item by iiko product id. The name and
				// category SKU show what the plugin sent.
				var product = JObject.Parse(stand.Execute(new RestRequest("_stand/basket/" + pizza.Id)).Content);
				Assert.Equal("[Демо] Пицца Маргарита", (string)product["name"]);
				Assert.Equal(pizza.Parent.Id.ToString(), (string)product["category_sku"]);
			}
			// The first send syncs all 6 products. The later menu runs show the cache: nothing
			// synced and 6 skipped.
			Assert.Equal(1, Logged(run, "Продукты в группах: синхронизировано=6"));

			run.Host.ViewManager.Answers.Enqueue("0000");
			run.Host.PressPluginsMenuButton("Отправка номенклатуры SailPlay");
			Assert.Equal(1, Logged(run, "Завершена синхронизация номенклатуры"));

			run.Host.ViewManager.Answers.Enqueue("9999");
			run.Host.PressPluginsMenuButton("Отправка номенклатуры SailPlay");
			// Waits up to 30 s for the second completion line, because this menu run is not
			// awaited by the call.
			Assert.True(SpinWait.SpinUntil(() => Logged(run, "Завершена синхронизация номенклатуры") == 2, 30000));
			Assert.Equal(1, Logged(run, "Продукты в группах: синхронизировано=0, пропуск кеш=6"));
		}

		/// <summary>
		/// Replaces the basket service so that sending throws. The task's error message must then
		/// be the exception text.
		/// </summary>
		private sealed class FailingBasket : ISailPlayBasketService
		{
			public ProductSendSettings GetSendingSettings() => new ProductSendSettings();

			public void SendNomenclature() => throw new InvalidOperationException("SailPlay не ответил");
		}

		[Fact]
		public void NomenclatureTaskFailsWhenSendingThrows()
		{
			using var run = Run(_server);
			// The failing service is registered only in a child scope, and the extra handler below
			// is built on that scope.
			using var scope = run.Container.BeginLifetimeScope(b => b.RegisterInstance<ISailPlayBasketService>(new FailingBasket()));
			// Обработчик плагина отвечает на задачу первым, итог задачи — ответ этого, подписанного последним
			using var handler = new SailPlayNomenclatureSyncHandler(scope);

			var (status, result) = Task(run, "send_sailplay_nomenclature", new { });

			Assert.Equal(TerminalTaskStatus.Failed, status);
			Assert.Equal("SailPlay не ответил", (string)result["error_message"]);
		}

		[Fact]
		public void VtbLoyaltyExchangeOperationsCheckinStatusPaymentAndSettings()
		{
			using var run = Run(_server);
			var phone = PaymentJobsTests.NewGuest(run);
			var order = Order(run);
			JObject Call(string operation, object request) => Vtb(run, operation, request);

			// Check-in by an unknown phone returns an error flag and attaches nobody.
			var unknown = Call("Checkin", new { orderId = order.Id, type = "phone", number = "79990009999" });
			Assert.True((bool)unknown["error"]);
			Assert.Empty(order.CustomerIdList);

			var checkin = Call("Checkin", new { orderId = order.Id, type = "phone", number = phone });
			Assert.False((bool)checkin["error"]);
			Assert.Equal(phone, (string)checkin["client"]["phone"]);
			// The new guest's 100 registration points appear as the bonus balance and as the
			// maximum to apply.
			Assert.Equal(100m, (decimal)checkin["balance"]["bonus"]);
			Assert.Equal(phone, GuestPhone(run, order));

			var status = Call("LoyaltyStatus", new { orderId = order.Id });
			Assert.Equal(100m, (decimal)status["balance"]["max_to_apply"]);

			// A negative sum is rejected. A valid 60 becomes a SailPlay payment of exactly 60 on
			// the order.
			Assert.Equal("sum меньше 0", (string)Call("Payment", new { orderId = order.Id, sum = -1 })["error_message"]);
			Assert.False((bool)Call("Payment", new { orderId = order.Id, sum = 60 })["error"]);
			Assert.Equal(60m, order.PaymentList.Single(p => p.Type.Name == "SailPlay").Sum);

			Assert.Equal("Sailplay", (string)Call("LoyaltySettings", new { })["loyalty_name"]);
		}

		[Fact]
		public void VtbCheckinAttachesGuestWhenSailPlayGivesNoCalculation()
		{
			using var run = Run(_server);
			var phone = UserClientTests.NewPhone();
			var card = "vtb" + phone;
			// The SailPlay user has the new phone and a card. The iiko client shares the card but
			// has a different phone, as the comment below explains.
			run.Container.Resolve<IUserClient>().CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone }, { UserIdParam.Magnetic, card } }, null);
			// у гостя iiko с этой картой старый телефон: расчёт SailPlay по нему гостя не находит
			var guest = run.Host.AddClient("Гость", "79990009999", card);
			var order = Order(run);

			var checkin = Vtb(run, "Checkin", new { orderId = order.Id, type = "phone", number = phone });

			Assert.False((bool)checkin["error"]);
			Assert.Equal(phone, (string)checkin["client"]["phone"]);
			// With no calculation the maximum to apply is 0, but the iiko client found by card is
			// still attached.
			Assert.Equal(0m, (decimal)checkin["balance"]["max_to_apply"]);
			Assert.Equal(guest.Id, order.CustomerIdList.Single());
		}

		[Fact]
		public void GuestScreenGetsLoyaltyDataAndContextIsPushed()
		{
			using var run = Run(_server);
			var order = Order(run);
			Assert.Equal(TerminalTaskStatus.Completed, Task(run, "guest_checkin", new { order_id = order.Id, guest_phone = Anna, bonuses_spend = 50 }).Status);
			string pushed = null;
			// Records whatever the plugin pushes to UpdateContext, so it can be compared with the
			// data returned by GetLoyaltyData.
			using var screen = run.Host.Operations.RegisterExternalOperation("GuestScreenLoyalty", "UpdateContext", x => { pushed = x.request; return "{}"; });

			var data = JObject.Parse(run.Host.CallExternalOperation("GuestScreenLoyalty", "GetLoyaltyData", $"\"{order.Id}\""))["Data"];
			run.Container.Resolve<IGuestScreenContextService>().UpdateContext(order);
			// An unknown order id still returns data, and that data carries the promo images.
			var greeting = JObject.Parse(run.Host.CallExternalOperation("GuestScreenLoyalty", "GetLoyaltyData", $"\"{Guid.NewGuid()}\""))["Data"];

			// The 50 spent comes from the check-in task above.
			Assert.Equal(50m, (decimal)data["externalLoyaltyBonusSpent"]);
			Assert.Equal(500m, (decimal)data["clientPointsAvailable"]);
			Assert.True((int)data["clientPointsTotal"] > 0);
			// The pushed context must equal the GetLoyaltyData result for the same order.
			Assert.Equal(data.ToString(), JToken.Parse(pushed).ToString());
			Assert.Equal(new[] { "https://localhost/sale10.png" }, greeting["greetingPromoImages"].ToObject<string[]>());
		}

		[Fact]
		public void IikoWaiterEndpointsAndWaiterServerConfigFile()
		{
			using var run = Run(_server);
			var root = Path.Combine(Path.GetTempPath(), "waiter-" + Guid.NewGuid().ToString("N"));
			// The config file is created under root/WaiterServer. The plugin's configs directory
			// is set later to root/Plugin, so the test expects the file beside it.
			var file = Path.Combine(root, "WaiterServer", "WaiterServerConfig.json");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, "{\"Other\":1}");
			try
			{
				var order = Order(run, 1);
				var server = run.Container.Resolve<IikoWaiterServer>();
				// While the waiter integration is disabled, the server answers 503.
				Assert.Equal(503, server.Handle(IikoWaiterOperation.Loyalty, order.Id).StatusCode);

				run.Host.ConfigsDirectory = Path.Combine(root, "Plugin");
				var config = JObject.FromObject(run.Container.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get());
				config["IikoWaiterServerConfig"]["Enabled"] = true;
				run.Terminal.UpdateConfiguration(config.ToString());

				// Enabling the integration writes the external loyalty section with the local URL,
				// the points payment type and a running server on 8888.
				var loyalty = JObject.Parse(File.ReadAllText(file))["Loyalty"]["ExternalLoyalty"];
				Assert.True((bool)loyalty["Enabled"]);
				Assert.Equal("http://127.0.0.1:8888", (string)loyalty["Url"]);
				Assert.Equal(run.Host.PaymentTypes.Single(t => t.PaymentSystemKey == "sp_points").Id, (Guid)loyalty["BonusPaymentTypeId"]);
				Assert.True(server.IsRunning);
				Assert.Equal(8888, server.Port);

				// Status codes traced here: 400 for an unknown phone, 200 for a known one, 204 for
				// Loyalty after CancelCheckIn, and 404 for an order that does not exist.
				Assert.Equal(400, server.Handle(IikoWaiterOperation.CheckIn, order.Id, "{\"Value\":\"79990009999\"}").StatusCode);
				Assert.Empty(order.CustomerIdList);
				Assert.Equal(200, server.Handle(IikoWaiterOperation.CheckIn, order.Id, $"{{\"Value\":\"{Anna}\"}}").StatusCode);
				Assert.Equal(Anna, GuestPhone(run, order));
				var wallet = JObject.Parse(server.Handle(IikoWaiterOperation.Loyalty, order.Id).Body)["UserWallets"].Single();
				Assert.Equal("SailPlay", (string)wallet["Name"]);
				Assert.True((decimal)wallet["Balance"] > 0);
				Assert.Equal(250m, (decimal)JObject.Parse(server.Handle(IikoWaiterOperation.PaymentLimits, order.Id).Body)["BonusSum"]);

				Assert.Equal(200, server.Handle(IikoWaiterOperation.CancelCheckIn, order.Id).StatusCode);
				Assert.Empty(order.CustomerIdList);
				Assert.Equal(204, server.Handle(IikoWaiterOperation.Loyalty, order.Id).StatusCode);
				Assert.Equal(404, server.Handle(IikoWaiterOperation.PaymentLimits, Guid.NewGuid()).StatusCode);

				config["IikoWaiterServerConfig"]["Enabled"] = false;
				run.Terminal.UpdateConfiguration(config.ToString());
				var written = JObject.Parse(File.ReadAllText(file));
				Assert.False((bool)written["Loyalty"]["ExternalLoyalty"]["Enabled"]);
				// Disabling rewrites only the loyalty section. The unrelated Other key from the
				// original file is kept, and the server returns to 503.
				Assert.Equal(1, (int)written["Other"]);
				Assert.Equal(503, server.Handle(IikoWaiterOperation.Loyalty, order.Id).StatusCode);
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void DiagnosticsCheckPaymentTypesPluginUserAndSailPlay()
		{
			using var run = Run(_server);
			var constants = run.Container.Resolve<IGeneralConstantsService>();
			// Adds a host user with the plugin's PIN, so the plugin_user check can pass.
			run.Host.AddUser("Плагин", constants.IikoUserPin);

			var items = run.Container.Resolve<TerminalMonitor>().Collect();

			// Exactly five items, in this order, and each must succeed and carry the terminal's
			// device id and the plugin's component key.
			Assert.Equal(new[] { "discount_payment_type", "point_payment_type", "plugin_user", "host_access", "config_validation" }, items.Select(i => i.DiagnosticKey));
			Assert.All(items, i => Assert.True(i.Success, i.DiagnosticKey + ": " + i.Description));
			Assert.All(items, i => Assert.Equal(run.Terminal.DeviceGuid, i.TerminalId));
			Assert.All(items, i => Assert.Equal(constants.ComponentKey, i.ComponentKey));
		}

		[Fact]
		public void UnreachableSailPlayFailsDiagnosticsAndCheckinTask()
		{
			using var run = new PluginRun(_server, c => c["FirstSailPlayAccount"]["Server"] = "https://localhost:1");
			var order = Order(run);

			var items = run.Container.Resolve<TerminalMonitor>().Collect().ToDictionary(i => i.DiagnosticKey);

			// With SailPlay unreachable, the payment type check still passes, while the user, host
			// access and config validation checks fail with their messages.
			Assert.True(items["point_payment_type"].Success);
			Assert.False(items["plugin_user"].Success);
			Assert.Equal("Хост SailPlay недоступен, проверьте доступ к сети интернет.", items["host_access"].Description);
			Assert.Equal("Не удалось валидировать конфиг. Сервис не ответил.", items["config_validation"].Description);
			Assert.Equal(TerminalTaskStatus.Failed, Task(run, "guest_checkin", new { order_id = order.Id, guest_phone = "7997" + new Random().Next(1000000, 9999999) }).Status);
			Assert.Empty(order.CustomerIdList);
		}

		[Fact]
		public void NomenclatureNotSentToUnreachableSailPlayIsNotSkippedNextTime()
		{
			using var run = new PluginRun(_server, c => c["FirstSailPlayAccount"]["Server"] = "https://localhost:1");

			Task(run, "send_sailplay_nomenclature", new { });
			Task(run, "send_sailplay_nomenclature", new { });

			// Failed sends are not cached, so the second run retries all 6 products and logs the
			// same API error count again.
			Assert.Equal(2, Logged(run, "Продукты в группах: синхронизировано=0, пропуск кеш=0, ответ API error=6"));
		}
	}
}
