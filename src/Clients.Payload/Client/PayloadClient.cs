/*
 * Stores and reads records by key on one HTTP server whose base address comes from configuration.
 * SetInfoAsync sends the model as a JSON PUT and returns the raw response. GetInfoAsync turns 404
 * into a NotFound result. Otherwise it parses the body and sets Status from whether a Payload came
 * back.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Clients.General.HttpClient.Extensions;
using Clients.Payload.Enums;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Clients.Toppen.Models;
using Newtonsoft.Json;
using RestSharp;

namespace Clients.Payload.Client
{
	/// <summary>Клиент хранилища данных QR-кодов: PUT и GET {PayloadServer}/{key}.</summary>
	public class PayloadClient : IPayloadClient, IDisposable
	{
		private readonly RestClient _client;

		/// <summary>Клиент по адресу хранилища из настроек Toppen.</summary>
		public PayloadClient(ToppenConfig toppenConfig)
		{
			// The trailing slash makes relative resources append to the base path instead of
			// replacing its last segment.
			_client = new RestClient((toppenConfig.PayloadServer ?? string.Empty).TrimEnd('/') + "/");
		}

		/// <inheritdoc />
		public Task<RestResponse> SetInfoAsync(string key, SetPayloadModel model, int timeout)
		{
			// The key is escaped so characters such as a slash or a question mark stay inside one
			// path segment.
			var request = new RestRequest(Uri.EscapeDataString(key), Method.Put) { Timeout = TimeSpan.FromSeconds(timeout) };
			request.AddStringBody(JsonConvert.SerializeObject(model), ContentType.Json);
			return _client.ExecuteAsync(request);
		}

		/// <inheritdoc />
		public async Task<GetPayloadResponse> GetInfoAsync(string key, int timeout)
		{
			var request = new RestRequest(Uri.EscapeDataString(key)) { Timeout = TimeSpan.FromSeconds(timeout) };
			var response = await _client.ExecuteAsync(request).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
				return new GetPayloadResponse { Status = PayloadStatus.NotFound };

			// Data is null when the body is empty or is not JSON of this shape, and that null is
			// returned. A non-404 error with a parsable body still yields an object with Status
			// set.
			var data = response.WithData<GetPayloadResponse>().Data;
			if (data != null)
				data.Status = data.Payload != null ? PayloadStatus.Found : PayloadStatus.NotFound;
			return data;
		}

		/// <summary>Освобождает HTTP-клиент.</summary>
		public void Dispose() => _client.Dispose();
	}
}
