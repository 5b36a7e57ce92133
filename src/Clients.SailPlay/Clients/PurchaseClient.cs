/*
 * Wraps the SailPlay purchase calls: price calculation, creating and deleting purchases, and
 * listing or adding purchase attributes. Typed parameter dictionaries are turned into API field
 * names through RequestFields.Name before each request goes to the inherited Send. A null
 * parameter dictionary is treated as empty.
 */
using System;
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.RequestContent;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Clients
{
	/// <summary>Клиент покупок SailPlay.</summary>
	public class PurchaseClient : SailPlayClientBase, IPurchaseClient
	{
		/// <summary>Клиент для настроек магазина.</summary>
		public PurchaseClient(SailPlayConfig sailPlayConfig, ISailPlayEndpointStateService endpointStateService)
			: base(sailPlayConfig, endpointStateService)
		{
		}

		/// <inheritdoc />
		public RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, int? forceRequestTimeout = null)
		{
			// Calc adds no guest field of its own. A guest, if any, arrives through CalcParam.Card
			// or CalcParam.Phone, which map to origin_user_id and user_phone.
			var fields = new Dictionary<string, object>();
			foreach (var parameter in parameters ?? new Dictionary<CalcParam, object>())
				fields[RequestFields.Name(parameter.Key)] = parameter.Value;
			// forceRequestTimeout is in milliseconds, so 1500 becomes a 1.5 s TimeSpan. Without
			// it, null is passed on to Send.
			return Send<CalcData>("purchases/calc", Method.Post, fields,
				forceRequestTimeout.HasValue ? TimeSpan.FromMilliseconds(forceRequestTimeout.Value) : null);
		}

		/// <inheritdoc />
		public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> user)
		{
			// The guest field goes in first, so a parameter with the same name would overwrite it.
			// None of the CreatePurchaseParam names is user_phone or origin_user_id.
			var fields = UserClient.UserFields(user);
			foreach (var parameter in parameters ?? new Dictionary<CreatePurchaseParam, object>())
				fields[RequestFields.Name(parameter.Key)] = parameter.Value;
			return Send<PurchaseResponceContent>("purchases/new", Method.Post, fields);
		}

		/// <inheritdoc />
		public RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum)
			=> Send<DeletedPurchaseResponceContent>("purchases/delete", Method.Post, new Dictionary<string, object> { { "order_num", orderNum } });

		/// <inheritdoc />
		public RestResponse<PurchaseAttributesResponceContent> GetPurchaseAttribute()
			=> Send<PurchaseAttributesResponceContent>("purchases/purchase-attributes/list", Method.Get);

		/// <inheritdoc />
		public RestResponse<BaseSailPlayResponceContent> CreatePurchaseAttribute(string alias)
			=> Send<BaseSailPlayResponceContent>("purchases/purchase-attributes/add", Method.Post, new Dictionary<string, object>
			{
				{ "alias", alias },
				{ "name", alias }
			});
	}
}
