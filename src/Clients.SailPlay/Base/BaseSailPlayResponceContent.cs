using Clients.SailPlay.Enums;
using Newtonsoft.Json;

namespace Clients.SailPlay.Base
{
	/// <summary>Общая часть ответов SailPlay: статус, код ошибки и сообщение.</summary>
	public class BaseSailPlayResponceContent
	{
		/// <summary>Статус ("ok" или "error").</summary>
		[JsonProperty("status")]
		public ResponceStatus Status { get; set; }

		/// <summary>Код ошибки, если статус "error".</summary>
		[JsonProperty("status_code", NullValueHandling = NullValueHandling.Ignore)]
		public ResponceStatusCode? StatusCode { get; set; }

		/// <summary>Текст ошибки.</summary>
		[JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
		public string Message { get; set; }
	}
}
