using Clients.Payload.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Clients.Payload.Models
{
	/// <summary>Запись в хранилище данных QR-кодов.</summary>
	public class SetPayloadModel
	{
		/// <summary>Сколько секунд хранить запись.</summary>
		[JsonProperty("expiration")]
		public int Expiration { get; set; }

		/// <summary>Данные записи.</summary>
		[JsonProperty("payload")]
		public object Payload { get; set; }
	}

	/// <summary>Запись, прочитанная из хранилища данных QR-кодов.</summary>
	public class GetPayloadResponse
	{
		/// <summary>Данные записи.</summary>
		[JsonProperty("payload")]
		public JObject Payload { get; set; }

		/// <summary>Итог чтения.</summary>
		[JsonIgnore]
		public PayloadStatus Status { get; set; }
	}
}
