/*
 * Sends and verifies one-time phone codes through Toppen over one RestClient per instance.
 * SendSmsCode passes the response through the WithData extension to read its body as
 * SendCodeResponceContent, while VerifyCode returns the raw response. Dispose releases the client.
 */
using System;
using Clients.General.HttpClient.Extensions;
using Clients.Toppen.Interfaces;
using Clients.Toppen.Models;
using Clients.Toppen.ResponceContent;
using RestSharp;

namespace Clients.Toppen.Clients
{
	/// <summary>Клиент подтверждения телефона Toppen: POST {Server}/otp/send и {Server}/otp/verify с JSON-телом.</summary>
	public class ToppenClient : IToppenClient, IDisposable
	{
		private readonly RestClient _client;

		/// <summary>Клиент для настроек Toppen.</summary>
		public ToppenClient(ToppenConfig toppenConfig)
		{
			// Trimming and then appending one slash makes server/api and server/api/ equivalent,
			// so the relative otp paths resolve under the server path. A null Server yields just
			// "/".
			_client = new RestClient(new RestClientOptions((toppenConfig.Server ?? string.Empty).TrimEnd('/') + "/")
			{
				Timeout = TimeSpan.FromSeconds(30)
			});
		}

		/// <inheritdoc />
		public RestResponse<SendCodeResponceContent> SendSmsCode(string phone, string countryIso2)
			=> _client.Execute(new RestRequest("otp/send", Method.Post).AddJsonBody(new { phone, country = countryIso2 }))
				.WithData<SendCodeResponceContent>();

		/// <inheritdoc />
		public RestResponse VerifyCode(string phone, string code)
			=> _client.Execute(new RestRequest("otp/verify", Method.Post).AddJsonBody(new { phone, code }));

		/// <summary>Освобождает HTTP-клиент.</summary>
		public void Dispose() => _client.Dispose();
	}
}
