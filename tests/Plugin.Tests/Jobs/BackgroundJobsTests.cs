/*
 * Exercises the plugin's background work against the SailPlay stand. Each test starts the plugin
 * through PluginRun and builds orders or deliveries on the host stand. It then either calls a
 * worker's Elapsed directly or polls with Until until the plugin's own timers have acted. Results
 * are read back from order ExternalData markers, the host log, and the stand through fresh
 * SailPlay clients. The helpers Order, Client, Users, Until and Messages come from
 * CheckinJobsTests through the static import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using Plugin.App.Workers;
using Plugin.Tests.Clients;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;
using static Plugin.Tests.Jobs.CheckinJobsTests;

namespace Plugin.Tests.Jobs
{
	/// <summary>Фоновые работы плагина: воркеры и обработчики изменений заказов и доставок.</summary>
	[Collection(PluginCollection.Name)]
	public sealed class BackgroundJobsTests
	{
		private const string Anna = "79990000001";
		private readonly SailPlayServerFixture _server;

		public BackgroundJobsTests(SailPlayServerFixture server) => _server = server;

		/// <summary>
		/// Builds the phone-keyed user id that the SailPlay client calls take as a single key/value
		/// pair.
		/// </summary>
		private static KeyValuePair<UserIdParam, object> Phone(string phone) => new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);

		[Fact]
		public void SendOrdersWorker_SendsClosedOrderAndMarksItSent()
		{
			using var run = new PluginRun(_server);
			var order = Order(run);
			Assert.True(run.Host.ScanBarcode(order, Anna));
			Assert.True(run.Host.PayAndClose(order));

			// Calls the worker's pass directly, so the test does not depend on its timer having
			// fired.
			run.Container.Resolve<SendOrdersWorker>().Elapsed();

			var history = Users(_server).GetUserInfo(Phone(Anna), 10, 1).Data.History;
			// The shared Order helper adds one pizza, so the purchase history must show a price of
			// 500 and an order number containing the iiko order id.
			Assert.Contains(history, h => h.OrderNum?.Contains(order.Id.ToString()) == true && h.Price == 500m);
			// The CheckSent-{id} key is the marker the worker writes once the order has reached
			// SailPlay.
			Assert.True(order.ExternalData.ContainsKey($"CheckSent-{order.Id}"));
		}

		[Fact]
		public void SendOrdersWorker_WithSailPlayUnreachable_LeavesOrderForNextPass()
		{
			// The account's server is moved to port 1 on localhost, which the tests use as an
			// address where nothing answers.
			using var run = new PluginRun(_server, c => c["FirstSailPlayAccount"]["Server"] = "https://localhost:1");
			var order = Order(run);
			// The guest is attached through SetClient rather than a scan, because a scan would
			// itself need SailPlay and fail here.
			run.Host.SetClient(order, run.Host.AddClient("Анна", Anna));
			Assert.True(run.Host.PayAndClose(order));

			run.Container.Resolve<SendOrdersWorker>().Elapsed();

			// With no sent marker written, the closed order stays eligible for the worker's next
			// pass.
			Assert.False(order.ExternalData.ContainsKey($"CheckSent-{order.Id}"));
		}

		[Fact]
		public void CheckInWorker_AttachesGuestScannedInIikoWaiter()
		{
			using var run = new PluginRun(_server);
			var order = Order(run);
			// The value is a tuple of the scanned text and a flag. The worker's own timer must
			// pick it up, and removing the key is the sign that it has been handled.
			order.ExternalData["lorneno.iikowaiter.checkinscannedvalue"] = ("79990000002", false);

			Assert.True(Until(() => !order.ExternalData.ContainsKey("lorneno.iikowaiter.checkinscannedvalue"), 15));
			Assert.Equal("Борис", Client(run, order).Name);
		}

		[Fact]
		public void TagsAndAttributeWorkers_ReadCategoriesAndEnsurePurchaseAttributes()
		{
			using var run = new PluginRun(_server);
			// Both log lines come from workers the plugin starts itself, so the test waits for
			// them instead of calling anything.
			Assert.True(Until(() => Messages(run).Contains("Журнал: Updated list of category \"Visible\" tags: [\"VIP\", \"Студент\"]")));
			Assert.True(Until(() => Messages(run).Contains("Журнал: Checking attribute child_orders")));
			// The attribute list is read straight from the stand to confirm that the worker really
			// created child_orders.
			var attributes = new PurchaseClient(_server.Config(), new SailPlayEndpointStateService()).GetPurchaseAttribute().Data.Attributes;
			Assert.Contains(attributes, a => a.Alias == "child_orders");
		}

		[Fact]
		public void DeliveryPromoAndWriteOffProducts_ApplyLoyaltyThenWorkerRemovesMarkers()
		{
			// Both flags turn on delivery sending, including deliveries that have no source, which
			// CreateDeliveryOrder(null, ...) produces.
			using var run = new PluginRun(_server, c => c["OrderHandlingRule"] = new Newtonsoft.Json.Linq.JObject { ["SendingDeliveryOrders"] = true, ["SendingDeliveryWithoutSource"] = true });
			// The product name carries the promocode after the promo: prefix. Adding it to a
			// delivery applies SALE10.
			var marker = run.Host.AddProduct("promo:SALE10", "950", 0m);
			var writeOff = run.Host.AddProduct("Списать баллы", "952", 0m);
			var delivery = run.Host.CreateDeliveryOrder(null, run.Host.AddClient("Анна", Anna));
			run.Host.AddItem(delivery, run.Host.Product("Пицца Маргарита"));
			run.Host.AddItem(delivery, writeOff);
			run.Host.AddItem(delivery, marker);

			// These checks run right after AddItem: the promocode, the False removal flag and the
			// SailPlay payment are set synchronously when items change.
			Assert.Contains("SALE10", delivery.ExternalData["promocodes"].Value);
			Assert.Equal("False", delivery.ExternalData["DeletedPromocodeProduct"].Value);
			Assert.False(delivery.HasProblem);
			Assert.Contains(delivery.PaymentList, p => p.Type.Name == "SailPlay" && p.Sum > 0);

			// The worker later flips the flag to True. It has then deleted both the promo marker
			// and the write-off product from the delivery.
			Assert.True(Until(() => delivery.ExternalData["DeletedPromocodeProduct"].Value == "True", 15));
			Assert.DoesNotContain(delivery.ItemList.OfType<HostProductItem>(), i => i.Product == marker && !i.Deleted);
			Assert.DoesNotContain(delivery.ItemList.OfType<HostProductItem>(), i => i.Product == writeOff && !i.Deleted);
		}

		[Fact]
		public void DeliveryUnknownPromocode_MarksDeliveryAsProblem()
		{
			using var run = new PluginRun(_server, c => c["OrderHandlingRule"] = new Newtonsoft.Json.Linq.JObject { ["SendingDeliveryOrders"] = true, ["SendingDeliveryWithoutSource"] = true });
			var delivery = run.Host.CreateDeliveryOrder(null, run.Host.AddClient("Анна", Anna));
			run.Host.AddItem(delivery, run.Host.AddProduct("promo:NO-SUCH", "951", 0m));

			// An unknown code after the prefix is not silently dropped. The delivery is flagged as
			// a problem, and the code is quoted in the comment.
			Assert.True(delivery.HasProblem);
			Assert.Equal("Промокод NO-SUCH не был найден.", delivery.ProblemComment);
		}

		[Fact]
		public void LateCourierDeliveries_ClosedTogether_TagEachGuestInSailPlay()
		{
			// Each delivery's expected time is set two hours before the moment it is closed, which
			// is well past the configured DeltaDeliveryLate of 30.
			using var run = new PluginRun(_server, c => c["OrderHandlingRule"] = new Newtonsoft.Json.Linq.JObject { ["SendingDeliveryOrders"] = true, ["SendingDeliveryWithoutSource"] = true, ["DeltaDeliveryLate"] = 30 });
			var deliveries = new[] { UserClientTests.NewPhone(), UserClientTests.NewPhone() }.ToDictionary(phone => phone, phone =>
			{
				// Each guest is first created on the stand under a new phone, so the plugin has a
				// SailPlay user to tag.
				Users(_server).CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);
				var delivery = run.Host.CreateDeliveryOrder(null, run.Host.AddClient("Гость", phone), DateTime.Now.AddHours(-2));
				run.Host.AddItem(delivery, run.Host.Product("Пицца Маргарита"));
				return delivery;
			});

			// Both deliveries are closed before any check, so the tagging has to handle several
			// late closings and not only the last one.
			foreach (var delivery in deliveries.Values)
				run.Host.ChangeDeliveryStatus(delivery, DeliveryStatus.Closed, DateTime.Now);

			foreach (var pair in deliveries)
			{
				// The IsSendTagDeliveryLate marker shows that the plugin finished with this
				// delivery. Only then is the tag looked up on the stand.
				Assert.True(Until(() => pair.Value.ExternalData.ContainsKey("IsSendTagDeliveryLate")));
				Assert.Contains(Users(_server).GetUserTags(Phone(pair.Key), new List<string> { "Опоздание заказа" }).Data.Events, e => e.Name == "Опоздание заказа");
			}
		}
	}
}
