/*
 * Drives payment, discount, storno and split scenarios through the plugin started by PluginRun,
 * resolving its services from the plugin container. The Order helper builds a typical order of two
 * pizzas worth 1000, with a guest, the SALE10 promocode and provisional points. Discount and
 * PointsPaid then read back the discount and the points payment, and Points reads the guest's
 * confirmed balance from SailPlay. Several tests walk the order through edit, payment, bill and
 * close in sequence, because the plugin adds and drops its discount at each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Plugin.Tests.Clients;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Tests.Jobs
{
	/// <summary>Оплата и скидки (C1–C9) через плагин, запущенный EntryPoint, против замены SailPlay.</summary>
	[Collection(PluginCollection.Name)]
	public sealed class PaymentJobsTests
	{
		private readonly SailPlayServerFixture _server;

		public PaymentJobsTests(SailPlayServerFixture server) => _server = server;

		/// <summary>Новый гость SailPlay (100 баллов за регистрацию): телефон.</summary>
		internal static string NewGuest(PluginRun run)
		{
			// Builds an 11-digit phone from 7900 plus seven random digits. Next excludes its upper
			// bound, so the suffix runs from 1000000 to 9999998.
			var phone = "7900" + new Random().Next(1000000, 9999999);
			run.Container.Resolve<IUserClient>().CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);
			return phone;
		}

		/// <summary>
		/// Confirmed points only: provisional write-offs on open orders do not change this value.
		/// </summary>
		internal static decimal Points(PluginRun run, string phone) => Guest(run, phone).Points.Confirmed;

		private static UserData Guest(PluginRun run, string phone)
			=> run.Container.Resolve<IUserClient>().GetUserInfo(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone), 10, 1).Data;

		/// <summary>Заказ на экране редактирования: две пиццы (1000), гость, промокод SALE10 (−10%), намерение списать баллы.</summary>
		internal static HostOrder Order(PluginRun run, string phone, decimal points = 0, params string[] products)
		{
			// Two pizzas plus one of each extra product. With a null phone the order gets no guest
			// and no promocode, and with zero points no provisional write-off is set.
			var host = run.Host;
			var order = host.CreateOrder();
			host.OpenOrder(order);
			host.AddItem(order, host.Product("Пицца Маргарита"), 2);
			foreach (var product in products)
				host.AddItem(order, host.Product(product));
			if (phone != null)
			{
				host.SetClient(order, host.AddClient("Гость", phone));
				run.Container.Resolve<IOrderPromocodeService>().AddPromocode(order, "SALE10");
			}
			if (points > 0)
				run.Container.Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(points, order);
			return order;
		}

		/// <summary>
		/// Sum over all applied discounts, so it is 0 whenever the plugin has removed its discount.
		/// </summary>
		private static decimal Discount(IOrder order) => order.AppliedDiscounts.Sum(d => d.DiscountSum);

		/// <summary>
		/// Only payments whose payment system key is sp_points count as points. The cast relies on
		/// the host stand's payment type class.
		/// </summary>
		private static decimal PointsPaid(HostOrder order) => order.PaymentList.Where(p => ((HostPaymentType)p.Type).PaymentSystemKey == "sp_points").Sum(p => p.Sum);

		[Fact]
		public void C2_WayToPaymentAddsPointsPaymentAndDiscount()
		{
			using var run = new PluginRun(_server);
			var order = Order(run, NewGuest(run), 50);

			Assert.True(run.Host.NavigateToPayment(order));

			// Worked figures: two pizzas cost 1000, and SALE10 takes 10%, giving a discount of
			// 100. The 50 points are a payment, not a discount, so ResultSum is 1000 − 100 = 900.
			Assert.Equal(100m, Discount(order));
			Assert.Equal(50m, PointsPaid(order));
			Assert.Equal(900m, order.ResultSum);
		}

		[Fact]
		public void C1_EditScreenDropsSailPlayDiscountAndPaymentPutsItBack()
		{
			using var run = new PluginRun(_server);
			var order = Order(run, NewGuest(run), 50);
			run.Host.NavigateToPayment(order);

			// Reopening the order for editing removes the SailPlay discount. The next way to
			// payment must restore it without duplicating the points payment.
			run.Host.OpenOrder(order);
			Assert.Equal(0m, Discount(order));

			run.Host.NavigateToPayment(order);
			Assert.Equal(100m, Discount(order));
			Assert.Equal(50m, order.PaymentList.Single().Sum);
		}

		[Fact]
		public void C3_C4_BillRefreshesDiscountAndCancelRestoresCommentProductAndDropsDiscount()
		{
			using var run = new PluginRun(_server);
			var host = run.Host;
			// The comment product is tied to a register, matching the order's pizzas. The guest
			// used here already has tags, so the restored comment contains VIP.
			host.AddProduct("Комментарий о госте", "13579024680135790123", 0, null, "Касса 1");
			var order = Order(run, "79990000001");

			host.PrintBill(order);
			Assert.Contains("Скидка SailPlayDiscountV8: -100.00", host.Printed.Last());

			// Cancelling the bill drops the discount and puts the comment product back. Printing
			// again removes it, either by marking it deleted or by taking it out of the list.
			host.CancelBill(order);
			Assert.Equal(0m, Discount(order));
			var comment = order.ItemList.OfType<HostProductItem>().Single(i => i.Product.Number == "13579024680135790123");
			Assert.Contains("VIP", comment.Comment);

			host.PrintBill(order);
			Assert.True(comment.Deleted || !order.ItemList.Contains(comment));
		}

		[Fact]
		public void C4_CancelledBillOfSplitChildReachesWarningDialog()
		{
			using var run = new PluginRun(_server);
			// The first child of a split order without a guest. Its bill is printed so that
			// CancelBill reaches the plugin's warning path.
			var child = run.Host.SplitByCashRegisters(Order(run, null, 0, "Капучино"))[0];
			run.Host.PrintBill(child);

			// Под Mono нет WPF: предупреждение доходит до окна SDK и падает на его создании.
			var error = Assert.Throws<MissingMethodException>(() => run.Host.CancelBill(child));
			Assert.Contains("ShowNotification", error.StackTrace);
		}

		[Fact]
		public void C5_PointsPaymentSendsPurchaseAndMarksOrderSent()
		{
			using var run = new PluginRun(_server);
			var phone = NewGuest(run);
			var order = Order(run, phone, 50);
			run.Host.NavigateToPayment(order);

			Assert.True(run.Host.PayAndClose(order));

			// 100 − 50 списано + 5% от оплаченного (1000 − 100 скидки − 50 баллов).
			var guest = Guest(run, phone);
			Assert.Equal(92m, guest.Points.Confirmed);
			// The purchase order number combines the iiko order number and id with " / ".
			Assert.Equal($"{order.Number} / {order.Id}", guest.History.Single(h => h.Action == "purchase").OrderNum);
			Assert.Equal("True", order.ExternalData[$"CheckSent-{order.Id}"].Value);
			Assert.DoesNotContain(CheckinJobsTests.Messages(run), m => m.Contains("Exception"));
		}

		[Fact]
		public void C5_RefusedPurchaseBlocksPayment()
		{
			using var run = new PluginRun(_server);
			var phone = NewGuest(run);
			var order = Order(run, phone, 50);
			run.Host.NavigateToPayment(order);
			// Баллы гостя списаны в другой покупке: SailPlay откажет в списании.
			run.Container.Resolve<IPurchaseClient>().CreatePurchase(new Dictionary<CreatePurchaseParam, object>
			{
				{ CreatePurchaseParam.Number, Guid.NewGuid().ToString() },
				{ CreatePurchaseParam.BonusesDiscount, 100 },
				{ CreatePurchaseParam.Cart, new JObject { ["1"] = new JObject { ["sku"] = "101", ["price"] = 1000, ["quantity"] = 1 } } }
			}, new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone));

			Assert.False(run.Host.PayAndClose(order));

			Assert.Equal(OrderStatus.New, order.Status);
			Assert.Contains(CheckinJobsTests.Messages(run), m => m.Contains("Не удалось списать бонусы в SailPlay"));
		}

		[Fact]
		public void C6_SailPlayPaymentTypesRefuseManualAdding()
		{
			using var run = new PluginRun(_server);
			var order = Order(run, null);

			foreach (var key in new[] { "sp_discount", "sp_points" })
				Assert.Null(run.Host.AddPayment(order, run.Host.PaymentTypes.Single(t => t.PaymentSystemKey == key), 10));

			Assert.Empty(order.PaymentList);
			Assert.Contains(CheckinJobsTests.Messages(run), m => m.Contains("не может быть добавлен вручную"));
		}

		[Fact]
		public void C7_SplitChildrenGetParentDataAndParentIsSentOnce()
		{
			using var run = new PluginRun(_server);
			var phone = NewGuest(run);
			var parent = Order(run, phone, 50, "Капучино");
			var children = run.Host.SplitByCashRegisters(parent);

			// Each child carries its parent's id. Together the children hold the parent's 50
			// provisional points, spread over them.
			Assert.All(children, c => Assert.Equal(parent.Id.ToString(), c.ExternalData["ParentOrderId"].Value));
			var loyalty = run.Container.Resolve<ILoyaltySailPlayService>();
			Assert.Equal(50m, children.Sum(loyalty.GetProvisionalPoints));

			foreach (var child in children)
			{
				run.Host.NavigateToPayment(child);
				// Before a child is closed, SendOrder sends nothing and returns null.
				Assert.Null(loyalty.SendOrder(child));
				Assert.True(run.Host.PayAndClose(child));
			}
			Assert.Equal(50m, children.Sum(PointsPaid));
			// Closing the children alone leaves the guest's balance at the initial 100, so nothing
			// reached SailPlay yet.
			Assert.Equal(100m, Points(run, phone));

			// Sending the last child sends the parent once, debiting 50 points under the parent's
			// number. Sending the first child afterwards is no longer Ok.
			Assert.Equal(ResponceStatus.Ok, loyalty.SendOrder(children[1]).Status);
			Assert.NotEqual(ResponceStatus.Ok, loyalty.SendOrder(children[0]).Status);
			var purchase = Guest(run, phone).History.Single(h => h.Action == "purchase");
			Assert.Equal($"{parent.Number} / {parent.Id}", purchase.OrderNum);
			Assert.Equal(50, purchase.DebitedPointsDelta);
		}

		[Fact]
		public void C8_StornoDeletesPurchase()
		{
			using var run = new PluginRun(_server);
			var phone = NewGuest(run);
			var order = Order(run, phone, 50);
			run.Host.NavigateToPayment(order);
			run.Host.PayAndClose(order);
			// Closing changes the balance. Storno must delete the purchase and bring it back to
			// the registration 100.
			Assert.NotEqual(100m, Points(run, phone));

			run.Host.Storno(order);

			Assert.Equal(100m, Points(run, phone));
		}

		[Fact]
		public void C9_PaymentScreenPublishesItemDictionaryOfCartPositions()
		{
			using var run = new PluginRun(_server);
			var order = Order(run, null);
			// Cappuccino with a vanilla modifier, so the cart gets three positions: pizzas, coffee
			// and the modifier.
			run.Host.AddItem(order, run.Host.Product("Капучино"), 1, run.Host.Product("Ваниль"));

			run.Host.NavigateToPayment(order);

			var data = order.ExternalData["SailPlayToIikoOrderItemDictionary"];
			Assert.True(data.IsPublic);
			var dictionary = JObject.Parse(data.Value).Properties().ToDictionary(p => p.Name, p => (int)p.Value);
			// Each key joins three fields with pipes, one key per cart line. The values must be
			// exactly the cart's position numbers.
			Assert.Equal(new[] { "101|2|1000", "201|1|200", "301|1|30" }, dictionary.Keys.OrderBy(k => k));
			var cart = run.Container.Resolve<ILoyaltySailPlayService>().GetCalc(order).Cart;
			Assert.Equal(cart.Positions.Select(p => p.Num).OrderBy(n => n), dictionary.Values.OrderBy(n => n));
		}

		[Fact]
		public void ProvisionalPoints_ClampedToCalcMaximum()
		{
			using var run = new PluginRun(_server);
			// 1000 points are requested but a new guest has only 100, so the points payment is
			// capped at 100.
			var order = Order(run, NewGuest(run), 1000);

			run.Host.NavigateToPayment(order);

			Assert.Equal(100m, PointsPaid(order));
		}

		[Fact]
		public void UpdateDiscount_ForcedOnBilledOrderCancelsBillAppliesDiscountAndReprints()
		{
			using var run = new PluginRun(_server);
			// The guest is attached without the promocode, and the bill is printed first. SALE10
			// is only added afterwards, so the bill lacks the discount.
			var order = Order(run, null);
			run.Host.SetClient(order, run.Host.AddClient("Гость", NewGuest(run)));
			run.Host.PrintBill(order);
			run.Container.Resolve<IOrderPromocodeService>().AddPromocode(order, "SALE10");
			var cart = run.Container.Resolve<ILoyaltySailPlayService>().GetCalc(order).Cart;

			// The final true forces the update on a billed order. The plugin cancels the bill,
			// applies 100, and prints again, leaving the status at Bill.
			run.Container.Resolve<IOrderDiscountService>().UpdateDiscount(order, cart, run.Host.Operations, true);

			Assert.Equal(OrderStatus.Bill, order.Status);
			Assert.Equal(100m, Discount(order));
			Assert.Contains("Скидка SailPlayDiscountV8: -100.00", run.Host.Printed.Last());
		}

		[Fact]
		public void SailPlayUnreachable_AsksToRetryAndLetsPaymentGoOn()
		{
			// The whole account is replaced by the stand configuration pointed at port 1 on
			// localhost.
			using var run = new PluginRun(_server, c => c["FirstSailPlayAccount"] = JObject.FromObject(_server.Config("https://localhost:1")));
			var order = Order(run, "79990000001");
			// One queued yes answers the first retry prompt. The test expects the prompt twice,
			// and payment still goes on without loyalty.
			run.Host.ViewManager.Answers.Enqueue(true);

			Assert.True(run.Host.NavigateToPayment(order));

			Assert.Equal(2, run.Host.ViewManager.Shown.Count(s => s.Contains("Повторить расчет?")));
			Assert.Equal("True", order.ExternalData["TimeoutData"].Value);
			Assert.Empty(order.PaymentList);
			Assert.Equal(0m, Discount(order));
			Assert.True(run.Host.PayAndClose(order));
		}

		[Fact]
		public void GuestNotInSailPlay_PaymentAndBillGoOnWithoutLoyalty()
		{
			using var run = new PluginRun(_server);
			// A phone the stand does not know: the prompt appears once, and TimeoutData stays
			// False, unlike the unreachable case.
			var order = Order(run, "79000000000");

			Assert.True(run.Host.NavigateToPayment(order));
			run.Host.PrintBill(order);

			Assert.Single(run.Host.ViewManager.Shown, s => s.Contains("Повторить расчет?"));
			Assert.Equal("False", order.ExternalData["TimeoutData"].Value);
			Assert.Equal(0m, Discount(order));
			Assert.DoesNotContain("бонусов", run.Host.Printed.Last());
			Assert.True(run.Host.PayAndClose(order));
		}

		[Fact]
		public void PluginDisabled_LeavesPaymentAndBillAlone()
		{
			using var run = new PluginRun(_server, c => c["PluginDisabled"] = true);
			var order = Order(run, "79990000001");

			run.Host.NavigateToPayment(order);
			run.Host.PrintBill(order);

			Assert.Equal(0m, Discount(order));
			// No loyalty markup is printed on the bill while the plugin is disabled.
			Assert.DoesNotContain("<left>", run.Host.Printed.Last());
		}
	}
}
