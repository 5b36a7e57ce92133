/*
 * Checks how stand products and groups are named and identified when sent to SailPlay, and which
 * of them count as part of the host restaurant's menu.
 */
using System.Linq;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Models;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Tests.Orders
{
	public class ProductSendingTests
	{
		private readonly FrontHost _host = new FrontHost();

		[Fact]
		public void SendingByIdUsesBrandAndId()
		{
			var pizza = _host.Product("Пицца Маргарита");
			var settings = new ProductSendSettings { SendingById = true, Brand = "Пиццерия" };

			// Sending by id puts the brand in square brackets before the name and uses the product
			// id as SKU.
			Assert.Equal("[Пиццерия] Пицца Маргарита", pizza.GetSailPlayProductName(settings));
			Assert.Equal(pizza.Id.ToString(), pizza.GetSailPlayProductSku(settings.SendingById));
		}

		[Fact]
		public void SendingByNameUsesNameAndArticle()
		{
			var kitchen = _host.Groups.First(g => g.Name == "Кухня");
			var settings = new ProductSendSettings { SendingById = false, Brand = "Пиццерия" };

			Assert.Equal("Кухня", kitchen.GetSailPlayProductGroupName(settings));
			// Sending by name keeps the plain group name and uses the group's article, 100 on this
			// stand, as SKU.
			Assert.Equal("100", kitchen.GetSailPlayProductGroupSku(settings.SendingById));
		}

		[Fact]
		public void ProductsOutsideHostMenuAreNotSent()
		{
			var hidden = _host.AddProduct("Банкетное меню", "999", 5000m);
			// With its sections cleared the product belongs to no menu, and the test expects that
			// to keep it out of the list.
			hidden.Sections.Clear();

			var products = _host.Operations.GetProductsByHostRestraunt();

			Assert.Contains(_host.Product("Капучино"), products);
			Assert.DoesNotContain(hidden, products);
		}

		[Fact]
		public void GroupIsSentWhenOnlyItsSubgroupHasMenuProducts()
		{
			var drinks = _host.AddGroup("Напитки", "400");
			var tea = _host.AddGroup("Чай", "410", drinks);
			_host.AddProduct("Чай чёрный", "411", 100m, tea);
			var archive = _host.AddGroup("Архив", "500");
			_host.AddProduct("Старое блюдо", "501", 10m, archive).Sections.Clear();

			// Drinks has no products of its own, but its tea subgroup has one in the menu, while
			// the archive's only product has no sections.
			var groups = _host.Operations.GetProductGroupsByHostRestaurant();

			Assert.Contains(drinks, groups);
			Assert.DoesNotContain(archive, groups);
		}
	}
}
