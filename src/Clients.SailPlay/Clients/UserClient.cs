/*
 * Covers the SailPlay guest calls: profile and balance reads, tags, custom variables, tag
 * categories, creating, merging and updating guests, attributes and marketing actions. Most
 * methods start from UserFields, which builds a fresh one-entry dictionary holding the guest's
 * phone or card. Each method then adds its own keys and passes the dictionary to the inherited
 * Send with a resource path and HTTP method. PromocodeClient and PurchaseClient also call
 * UserFields, so its choice of key governs all three clients.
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
	/// <summary>Клиент гостей SailPlay.</summary>
	public class UserClient : SailPlayClientBase, IUserClient
	{
		/// <summary>Клиент для настроек магазина.</summary>
		public UserClient(SailPlayConfig sailPlayConfig, ISailPlayEndpointStateService endpointStateService)
			: base(sailPlayConfig, endpointStateService)
		{
		}

		/// <inheritdoc />
		public RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> userId, int timeout, int history)
		{
			var fields = UserFields(userId);
			fields["history"] = history;
			// Here timeout is in seconds, unlike the milliseconds in PurchaseClient.Calc. A value
			// of 5 becomes a 5 s TimeSpan, while 0 or any negative value passes null.
			return Send<UserData>("users/info", Method.Get, fields, timeout > 0 ? TimeSpan.FromSeconds(timeout) : null);
		}

		/// <inheritdoc />
		public RestResponse<ActionsBalance> GetUserActionsBalance(KeyValuePair<UserIdParam, object> userId)
			=> Send<ActionsBalance>("users/actions-balance", Method.Get, UserFields(userId));

		/// <inheritdoc />
		public RestResponse<UserTags> GetUserTags(KeyValuePair<UserIdParam, object> userId, List<string> tagNames)
		{
			var fields = UserFields(userId);
			// The List object itself is stored under tags. How it is written into the request is
			// left to Send.
			fields["tags"] = tagNames;
			return Send<UserTags>("users/tags/list", Method.Get, fields);
		}

		/// <inheritdoc />
		public RestResponse<BaseSailPlayResponceContent> AddUserTags(KeyValuePair<UserIdParam, object> userId, AddTagsParams addParams, List<string> tags)
		{
			var fields = UserFields(userId);
			fields["tags"] = tags;
			// Cashier fields are sent only when addParams is given. With null, the request carries
			// just the guest and the tags.
			if (addParams != null)
			{
				fields["cashier_id"] = addParams.CashierId;
				fields["cashier_name"] = addParams.CashierName;
			}

			return Send<BaseSailPlayResponceContent>("users/tags/add", Method.Post, fields);
		}

		/// <inheritdoc />
		public RestResponse<BaseSailPlayResponceContent> RemoveUserTags(KeyValuePair<UserIdParam, object> userId, List<string> tags)
		{
			var fields = UserFields(userId);
			fields["tags"] = tags;
			return Send<BaseSailPlayResponceContent>("users/tags/delete", Method.Post, fields);
		}

		/// <inheritdoc />
		public RestResponse<BaseSailPlayResponceContent> AddCustomVar(KeyValuePair<UserIdParam, object> userId, string name, string value)
		{
			var fields = UserFields(userId);
			fields["name"] = name;
			fields["value"] = value;
			return Send<BaseSailPlayResponceContent>("users/custom-variables/add", Method.Post, fields);
		}

		/// <inheritdoc />
		public RestResponse<BaseSailPlayResponceContent> DeleteCustomVar(KeyValuePair<UserIdParam, object> userId, string name)
		{
			var fields = UserFields(userId);
			fields["name"] = name;
			return Send<BaseSailPlayResponceContent>("users/custom-variables/delete", Method.Post, fields);
		}

		/// <inheritdoc />
		public RestResponse<CategoriesResponceContent> GetCategoriesList()
			=> Send<CategoriesResponceContent>("tags/categories/list", Method.Get);

		/// <inheritdoc />
		public RestResponse<CategoryTagsResponceContent> GetCategoryTags(string categoryId)
			=> Send<CategoryTagsResponceContent>("tags/list", Method.Get, new Dictionary<string, object> { { "category_id", categoryId } });

		/// <inheritdoc />
		public RestResponse<UserData> CreateUser(Dictionary<UserIdParam, object> userIds, Dictionary<CreateUserParam, object> fields)
		{
			// Identifiers go in before profile fields. The two tables produce distinct names, so
			// neither overwrites the other. A null map is skipped, so CreateUser(null, null) posts
			// an empty field set.
			var request = new Dictionary<string, object>();
			foreach (var id in userIds ?? new Dictionary<UserIdParam, object>())
				request[RequestFields.Name(id.Key)] = id.Value;
			foreach (var field in fields ?? new Dictionary<CreateUserParam, object>())
				request[RequestFields.Name(field.Key)] = field.Value;
			return Send<UserData>("users/add", Method.Post, request);
		}

		/// <inheritdoc />
		public RestResponse<UserData> MergeUsers(KeyValuePair<FromUserParam, object> from, KeyValuePair<ToUserParam, object> to)
			=> Send<UserData>("users/merge", Method.Post, new Dictionary<string, object>
			{
				{ "from_origin_user_id", from.Value },
				{ "to_user_phone", to.Value }
			});

		/// <inheritdoc />
		public RestResponse<UserData> UpdateUser(KeyValuePair<UserIdParam, object> userId, Dictionary<UpdateUserParam, object> fields)
		{
			// Only the keys present in fields are sent, plus the guest identifier. For example, a
			// map holding just Firstname posts first_name alongside user_phone or origin_user_id.
			var request = UserFields(userId);
			foreach (var field in fields ?? new Dictionary<UpdateUserParam, object>())
				request[RequestFields.Name(field.Key)] = field.Value;
			return Send<UserData>("users/update", Method.Post, request);
		}

		/// <inheritdoc />
		public RestResponse<UserAttributes> GetUserAttributes(KeyValuePair<UserIdParam, object> userId)
			=> Send<UserAttributes>("users/attributes", Method.Get, UserFields(userId));

		/// <inheritdoc />
		public RestResponse<MarketingActions> GetMarketingActions(KeyValuePair<UserIdParam, object> userId = default)
			=> Send<MarketingActions>("marketing-actions/list", Method.Get, UserFields(userId));

		/// <summary>
		/// Returns user_phone for UserIdParam.Phone and origin_user_id for any other key.
		/// GetMarketingActions calls it with a default pair when no guest is given; that pair's key
		/// is the enum's zero value and its value is null.
		/// </summary>
		internal static Dictionary<string, object> UserFields(KeyValuePair<UserIdParam, object> userId)
			=> new() { { RequestFields.Name(userId.Key), userId.Value } };
	}
}
