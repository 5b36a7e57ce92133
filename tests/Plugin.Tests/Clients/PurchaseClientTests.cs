/*
 * Drives PurchaseClient, UserClient and PromocodeClient against the shared local SailPlay server.
 * It checks purchase calculation, creation and deletion, point spending and accrual, promocodes
 * and purchase attributes. The three clients share one SailPlayEndpointStateService. Most tests
 * first register a fresh guest, who starts with 100 confirmed points, and derive the order number
 * from that guest's phone so runs do not collide on the server. Balances are then read back
 * through UserClient to see what each purchase call changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.Services;
using Xunit;

namespace Plugin.Tests.Clients
{
	[Collection(SailPlayServerCollection.Name)]
	public class PurchaseClientTests
	{
		private readonly SailPlayServerFixture _server;
		private readonly UserClient _users;
		private readonly PurchaseClient _purchases;
		private readonly PromocodeClient _promocodes;

		public PurchaseClientTests(SailPlayServerFixture server)
		{
			_server = server;
			var state = new SailPlayEndpointStateService();
			_users = new UserClient(server.Config(), state);
			_purchases = new PurchaseClient(server.Config(), state);
			_promocodes = new PromocodeClient(server.Config(), state);
		}

		/// <summary>
		/// Turns (sku, price) pairs into a cart keyed by a 1-based Id, with each product at
		/// quantity 1 and its sku reused as its name; for example ("PIZZA", 600), ("COFFEE", 150)
		/// gives ids 1 and 2.
		/// </summary>
		private static Dictionary<int, Product> Cart(params (string Sku, decimal Price)[] items) => items
			.Select((x, i) => new Product { Id = i + 1, Sku = x.Sku, Name = x.Sku, Price = x.Price, Quantity = 1 })
			.ToDictionary(x => x.Id);

		private static KeyValuePair<UserIdParam, object> Phone(string phone) => new(UserIdParam.Phone, phone);

		private string NewGuest()
		{
			var phone = UserClientTests.NewPhone();
			_users.CreateUser(new Dictionary<UserIdParam, object> { { UserIdParam.Phone, phone } }, null);
			return phone;
		}

		/// <summary>
		/// Confirmed points of the guest with that phone.
		/// </summary>
		private decimal Points(string phone) => _users.GetUserInfo(Phone(phone), 10, 1).Data.Points.Confirmed;

		/// <summary>
		/// Builds create-purchase parameters from the points to spend, the order number, the
		/// promocodes and the cart, plus a cash payment attribute.
		/// </summary>
		private Dictionary<CreatePurchaseParam, object> Purchase(string number, int points, Dictionary<int, Product> cart, params string[] codes) => new()
		{
			{ CreatePurchaseParam.BonusesDiscount, points }, { CreatePurchaseParam.Number, number }, { CreatePurchaseParam.Codes, codes },
			{ CreatePurchaseParam.Cart, cart }, { CreatePurchaseParam.Attributes, new { payment_method = "cash" } }, { CreatePurchaseParam.Email, 1 }
		};

		[Fact]
		public void Calc_AppliesPromocodeLimitsPointsAndAccrues()
		{
			var phone = NewGuest();
			// The cart totals 600 + 150 = 750. SALE10 takes 10%, which is 75, and the unknown code
			// adds nothing. 80 of the guest's 100 points are spent, leaving 750 - 75 - 80 = 595.
			var calc = _purchases.Calc(new Dictionary<CalcParam, object>
			{
				{ CalcParam.Purchase, Cart(("PIZZA", 600), ("COFFEE", 150)) }, { CalcParam.Codes, new[] { "SALE10", "NO-SUCH" } },
				{ CalcParam.Attributes, new { payment_method = "cash" } }, { CalcParam.UseBonuses, 1 }, { CalcParam.RequestedBonusesAmount, 80 },
				{ CalcParam.Phone, phone }
			}, forceRequestTimeout: 3000).Data;

			Assert.Equal(ResponceStatus.Ok, calc.Status);
			Assert.Equal(75m, calc.Cart.Positions.Sum(p => p.Discount));
			Assert.Equal(80m, calc.Cart.Positions.Sum(p => p.DiscountPoints));
			Assert.Equal(595m, calc.Cart.Positions.Sum(p => p.NewPrice));
			// The cap on points for this guest equals its 100 registration points.
			Assert.Equal(100, calc.Cart.TotalDiscountPointsMaxForUser);
			Assert.Equal(29m, calc.Cart.TotalPoints);
			Assert.Equal("coupon", calc.MarketingActionsApplied.Single().Attributes["type"]);
			Assert.Contains("COFFEE", calc.PossibleMarketingActions.SelectMany(a => a.Rewards).SelectMany(r => r.Skus));
			Assert.NotEmpty(calc.Cart.TextBlocks);
		}

		[Fact]
		public void Calc_GiftAboveMinimumAndNoPointsForAnonymous()
		{
			// No phone is passed, so the guest is anonymous: the gift still applies, but no points
			// can be spent or earned.
			var calc = _purchases.Calc(new Dictionary<CalcParam, object>
			{
				{ CalcParam.Purchase, Cart(("PIZZA", 1000), ("COFFEE", 150)) }, { CalcParam.UseBonuses, 1 }, { CalcParam.RequestedBonusesAmount, 50 }
			}).Data;

			var coffee = calc.Cart.Positions.Single(p => p.Product.Sku == "COFFEE");
			// The gift shows as a discount equal to the coffee's full price.
			Assert.Equal(coffee.Price, coffee.Discount);
			Assert.Equal(0m, coffee.NewPrice);
			Assert.Equal(0, calc.Cart.TotalDiscountPointsMaxForUser);
			Assert.Equal(0m, calc.Cart.TotalPoints);
		}

		[Fact]
		public void CreatePurchase_SpendsAndAccruesPoints_DeleteRevertsThem()
		{
			var phone = NewGuest();
			// The order number is derived from the new phone, so the server has not seen it
			// before.
			var number = "ORD-" + phone;

			var created = _purchases.CreatePurchase(Purchase(number, 80, Cart(("PIZZA", 600), ("COFFEE", 150)), "SALE10"), Phone(phone)).Data;
			var afterPurchase = _users.GetUserInfo(Phone(phone), 10, 1).Data;
			var deleted = _purchases.DeletePurchase(number).Data;

			Assert.Equal(ResponceStatus.Ok, created.Status);
			// 100 registration points, minus 80 spent, plus 29 accrued, gives 49.
			Assert.Equal(100m - 80 + 29, afterPurchase.Points.Confirmed);
			Assert.Contains(afterPurchase.History, h => h.Action == "purchase" && h.OrderNum == number && h.DebitedPointsDelta == 80 && h.PointsDelta == 29);
			Assert.Equal(ResponceStatus.Ok, deleted.Status);
			// Deleting the purchase returns both the spent and the accrued points, bringing the
			// balance back to 100.
			Assert.Equal(100m, Points(phone));
			// A second delete of the same number is an error.
			Assert.Equal(ResponceStatus.Error, _purchases.DeletePurchase(number).Data.Status);
		}

		[Fact]
		public void CreatePurchase_RefusesMorePointsThanAllowed_AndRepeatedNumber()
		{
			var phone = NewGuest();
			var number = "ORD-" + phone;

			// 101 exceeds the guest's 100 points, so this is refused and the number stays free.
			var tooMuch = _purchases.CreatePurchase(Purchase(number, 101, Cart(("PIZZA", 600))), Phone(phone)).Data;
			// An anonymous purchase, with a default phone pair, then takes the number.
			var anonymous = _purchases.CreatePurchase(Purchase(number, 0, Cart(("PIZZA", 600))), default).Data;
			// The same number again is refused even for a known guest.
			var repeated = _purchases.CreatePurchase(Purchase(number, 0, Cart(("PIZZA", 600))), Phone(phone)).Data;

			Assert.Equal(ResponceStatus.Error, tooMuch.Status);
			Assert.Equal(ResponceStatus.Ok, anonymous.Status);
			Assert.Equal(ResponceStatus.Error, repeated.Status);
			Assert.Equal(100m, Points(phone));
		}

		[Fact]
		public void PersonalPromocode_IsUsedByPurchase_AndFreedByDelete()
		{
			const string anna = "79990000001";
			var number = "ORD-CAKE-" + Guid.NewGuid().ToString("N");
			// How many uses remain of this guest's single personal marketing action.
			int Remaining() => (int)_users.GetUserActionsBalance(Phone(anna)).Data.MarketingActionInfo.Single().RemainingCount.Value;
			// The search is given lowercase cake20, while the purchase uses CAKE20.
			bool CanApply() => _promocodes.SearchPromocode("cake20", Phone(anna)).Data.Promocodes.Single().CanBeApplied;

			var offered = _promocodes.GetPromocodesForUser(Phone(anna)).Data.Promocodes.Single();
			var before = Remaining();
			var purchase = _purchases.CreatePurchase(Purchase(number, 0, Cart(("CAKE", 300)), "CAKE20"), Phone(anna)).Data;
			var usedCanApply = CanApply();
			var during = Remaining();
			_purchases.DeletePurchase(number);

			Assert.Equal("CAKE20", offered.Number);
			Assert.Equal("3", offered.PossibleMarketingAction.Single().Id);
			Assert.Equal(ResponceStatus.Ok, purchase.Status);
			Assert.False(usedCanApply);
			// The purchase consumed exactly one use, and the delete below gives it back.
			Assert.Equal(before - 1, during);
			Assert.True(CanApply());
			Assert.Equal(before, Remaining());
			// The personal code cannot be applied for a different guest.
			Assert.False(_promocodes.SearchPromocode("CAKE20", Phone("79990000002")).Data.Promocodes.Single().CanBeApplied);
		}

		[Fact]
		public void SearchPromocode_KnownUnknownAndFinished()
		{
			// Phone(null) searches without any guest.
			var sale = _promocodes.SearchPromocode("sale10", Phone(null)).Data;
			var unknown = _promocodes.SearchPromocode("NO-SUCH", Phone(null));
			var finished = _promocodes.SearchPromocode("OLD50", Phone(null)).Data.Promocodes.Single();

			Assert.Equal(ResponceStatus.Ok, sale.Status);
			Assert.True(sale.Promocodes.Single(p => p.Number.ToUpper() == "SALE10").CanBeApplied);
			Assert.NotEmpty(sale.Promocodes[0].MarketingAction[0].Name);
			// For an unknown code the HTTP status is non-zero, so the server did answer, but the
			// body status is not Ok.
			Assert.NotEqual(0, (int)unknown.StatusCode);
			Assert.NotEqual(ResponceStatus.Ok, unknown.Data.Status);
			Assert.False(finished.CanBeApplied);
		}

		[Fact]
		public void PurchaseAttributes_AreListedAndCreatedOnce()
		{
			// Creating the attribute succeeds only the first time within one server process, which
			// the last assertion relies on; the fixture starts a new process for each test run.
			var created = _purchases.CreatePurchaseAttribute("child_orders");
			var list = _purchases.GetPurchaseAttribute();

			Assert.True(created.IsSuccessStatusCode);
			Assert.Equal(ResponceStatus.Ok, created.Data.Status);
			Assert.True(list.IsSuccessStatusCode);
			Assert.Contains(list.Data.Attributes, a => a.Alias == "is_order_split");
			Assert.Contains(list.Data.Attributes, a => a.Alias == "child_orders");
			Assert.Equal(ResponceStatus.Error, _purchases.CreatePurchaseAttribute("child_orders").Data.Status);
		}
	}
}
