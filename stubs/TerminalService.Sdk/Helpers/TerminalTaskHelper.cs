// Стенд вместо клиента терминального сервиса разработчика SDK: разбор полезной нагрузки задач и конфигурации.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TerminalService.Sdk.Helpers
{
	/// <summary>Приведение JSON сервиса к типам подписчиков.</summary>
	public static class TerminalTaskHelper
	{
		/// <summary>Привести JSON к <typeparamref name="T"/> (null или пусто — значение по умолчанию).</summary>
		public static T Convert<T>(JToken json) =>
			json == null || json.Type == JTokenType.Null ? default : json.ToObject<T>(JsonSerializer.CreateDefault());
	}
}
