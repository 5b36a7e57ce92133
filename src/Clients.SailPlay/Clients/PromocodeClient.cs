/*
 * Reads a guest's promocodes from SailPlay, either the full list or a search by number. The guest
 * is identified by phone or card through UserClient.UserFields.
 */
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Clients
{
	/// <summary>Клиент промокодов SailPlay.</summary>
	public class PromocodeClient : SailPlayClientBase, IPromocodeClient
	{
		/// <summary>Клиент для настроек магазина.</summary>
		public PromocodeClient(SailPlayConfig sailPlayConfig, ISailPlayEndpointStateService endpointStateService)
			: base(sailPlayConfig, endpointStateService)
		{
		}

		/// <inheritdoc />
		public RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> userId)
			=> Send<PromocodesResponceContent>("promocodes/list-for-user", Method.Get, UserClient.UserFields(userId));

		/// <inheritdoc />
		public RestResponse<PromocodesResponceContent> SearchPromocode(string number, KeyValuePair<UserIdParam, object> userId)
		{
			// UserFields builds a new dictionary on every call, so adding number here changes no
			// shared state. The request carries the guest key plus number.
			var fields = UserClient.UserFields(userId);
			fields["number"] = number;
			return Send<PromocodesResponceContent>("promocodes/search", Method.Get, fields);
		}
	}
}
