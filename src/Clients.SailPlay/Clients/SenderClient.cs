using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Responses;
using RestSharp;

namespace Clients.SailPlay.Clients
{
	/// <summary>Клиент SMS SailPlay.</summary>
	public class SenderClient : SailPlayClientBase, ISenderClient
	{
		/// <summary>Клиент для настроек магазина.</summary>
		public SenderClient(SailPlayConfig sailPlayConfig, ISailPlayEndpointStateService endpointStateService)
			: base(sailPlayConfig, endpointStateService)
		{
		}

		/// <inheritdoc />
		public RestResponse<SmsCodeResponce> SendSmsCode(string phone)
			=> Send<SmsCodeResponce>("users/send-sms-code", Method.Post, new Dictionary<string, object> { { "user_phone", phone } });
	}
}
