using Newtonsoft.Json;

namespace Clients.Toppen.ResponceContent
{
	/// <summary>Ответ Toppen на отправку кода: сколько секунд код действует.</summary>
	public class SendCodeResponceContent
	{
		/// <summary>Срок действия кода в секундах.</summary>
		[JsonProperty("expires_in")]
		public int ExpiresIn { get; set; }
	}
}
