/*
 * Base for clients of an HTTP API under {Server}/api/v2/ that pass store credentials as request
 * parameters. Authorized calls first get a token in one of two ways. With an endpoint state
 * service, that service receives LoginToken as a callback. Without one, a login runs before every
 * request. The token and store_department_id are added ahead of the caller's fields. Send parses
 * the body into a type and SendRaw returns it as is. Both run synchronously.
 */
using System;
using System.Collections.Generic;
using Clients.General.HttpClient.Extensions;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.RequestContent;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Base
{
	/// <summary>
	/// Общая часть клиентов SailPlay: запросы к {Server}/api/v2/ с токеном входа магазина и его store_department_id.
	/// </summary>
	public abstract class SailPlayClientBase : IDisposable
	{
		/// <summary>Таймаут запроса по умолчанию.</summary>
		protected static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

		private readonly ISailPlayEndpointStateService _endpointState;
		private RestClient _client;

		/// <summary>Клиент для настроек магазина.</summary>
		protected SailPlayClientBase(SailPlayConfig sailPlayConfig, ISailPlayEndpointStateService endpointState)
		{
			Config = sailPlayConfig ?? throw new ArgumentNullException(nameof(sailPlayConfig));
			_endpointState = endpointState;
		}

		/// <summary>Настройки магазина.</summary>
		protected SailPlayConfig Config { get; }

		/// <summary>
		/// The client is created on first use, so Config.Server is read then rather than in the
		/// constructor. A null server yields just the relative path.
		/// </summary>
		private RestClient Client => _client ??= new RestClient(new RestClientOptions((Config.Server ?? string.Empty).TrimEnd('/') + "/api/v2/")
		{
			Timeout = DefaultTimeout
		});

		/// <summary>Вход магазина: store_department_id, store_department_key и pin_code; в ответе токен.</summary>
		protected RestResponse<LoginResponceContent> RequestLogin()
			=> Execute("login", Method.Get, new Dictionary<string, object>
			{
				{ "store_department_id", Config.StoreDepartmentId },
				{ "store_department_key", Config.StoreDepartmentKey },
				{ "pin_code", Config.PinCode }
			}, null, false).WithData<LoginResponceContent>();

		/// <summary>Запрос с разбором ответа в <typeparamref name="T"/>.</summary>
		protected RestResponse<T> Send<T>(string resource, Method method, Dictionary<string, object> fields = null, TimeSpan? timeout = null)
			=> Execute(resource, method, fields, timeout, true).WithData<T>();

		/// <summary>Запрос без разбора ответа.</summary>
		protected RestResponse SendRaw(string resource, Method method, Dictionary<string, object> fields = null)
			=> Execute(resource, method, fields, null, true);

		/// <summary>
		/// AddParameter values go into the query string for GET and into the form body for other
		/// methods.
		/// </summary>
		private RestResponse Execute(string resource, Method method, Dictionary<string, object> fields, TimeSpan? timeout, bool authorized)
		{
			var request = new RestRequest(resource, method);
			// Without an explicit timeout, the client's 30-second default applies.
			if (timeout.HasValue)
				request.Timeout = timeout;

			if (authorized)
			{
				// A null token from a failed login is dropped by AddField, so the request is still
				// sent, just without a token.
				var token = _endpointState != null ? _endpointState.GetToken(Config, LoginToken) : LoginToken();
				AddField(request, "token", token);
				AddField(request, "store_department_id", Config.StoreDepartmentId);
			}

			if (fields != null)
				foreach (var field in fields)
					AddField(request, field.Key, RequestFields.Format(field.Key, field.Value));

			return Client.Execute(request);
		}

		private string LoginToken()
		{
			var response = RequestLogin();
			// Only a login whose parsed status is Ok yields a token. Transport failures,
			// unparsable bodies and any other status give null.
			return response.Data?.Status == ResponceStatus.Ok ? response.Data.Token : null;
		}

		private static void AddField(RestRequest request, string name, string value)
		{
			if (value != null)
				request.AddParameter(name, value);
		}

		/// <summary>Освобождает HTTP-клиент.</summary>
		public void Dispose() => _client?.Dispose();
	}
}
