/*
 * Sends the SailPlay basket catalogue calls: listing departments, and adding or editing categories
 * and products. Each public method only picks a resource path and hands off to the inherited Send
 * or SendRaw. Categories and products each have one shared POST helper, so the add and edit calls
 * differ only in their path.
 */
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Models.Department;
using RestSharp;

namespace Clients.SailPlay.Clients
{
	/// <summary>Клиент корзины товаров SailPlay.</summary>
	public class BasketClient : SailPlayClientBase, IBasketClient
	{
		/// <summary>Клиент для настроек магазина.</summary>
		public BasketClient(SailPlayConfig sailPlayConfig, ISailPlayEndpointStateService endpointStateService)
			: base(sailPlayConfig, endpointStateService)
		{
		}

		/// <inheritdoc />
		public RestResponse<StoreDepartmentsResponce> GetDepartments()
			=> Send<StoreDepartmentsResponce>("basket/departments/list", Method.Get);

		/// <inheritdoc />
		public RestResponse AddCategory(string name, string sku, string parentSku) => Category("basket/categories/add", name, sku, parentSku);

		/// <inheritdoc />
		public RestResponse EditCategory(string name, string sku, string parentSku) => Category("basket/categories/edit", name, sku, parentSku);

		/// <inheritdoc />
		public RestResponse AddProduct(string name, string sku, string categorySku) => Product("basket/products/add", name, sku, categorySku);

		/// <inheritdoc />
		public RestResponse EditProduct(string name, string sku, string categorySku) => Product("basket/products/edit", name, sku, categorySku);

		/// <summary>
		/// Add and edit build the same body of name, sku and parent_sku. The arguments go in as
		/// given, so a null parentSku is still kept as a key in the dictionary passed to SendRaw.
		/// </summary>
		private RestResponse Category(string resource, string name, string sku, string parentSku)
			=> SendRaw(resource, Method.Post, new Dictionary<string, object> { { "name", name }, { "sku", sku }, { "parent_sku", parentSku } });

		/// <summary>
		/// Mirrors Category, except that it links the product to its category through category_sku
		/// instead of parent_sku.
		/// </summary>
		private RestResponse Product(string resource, string name, string sku, string categorySku)
			=> SendRaw(resource, Method.Post, new Dictionary<string, object> { { "name", name }, { "sku", sku }, { "category_sku", categorySku } });
	}
}
