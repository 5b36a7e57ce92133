using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Responses
{
	/// <summary>Ответ на отправку гостю SMS с кодом подтверждения.</summary>
	public class SmsCodeResponce : BaseSailPlayResponceContent
	{
		/// <summary>Отправленный код: касса сверяет с ним код, который назвал гость.</summary>
		[JsonProperty("sms_code")]
		public string SmsCode { get; set; }
	}
}
