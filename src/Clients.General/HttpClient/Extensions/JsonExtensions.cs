using Newtonsoft.Json;
using RestSharp;

namespace Clients.General.HttpClient.Extensions
{
	/// <summary>Разбор JSON и типизированные ответы RestSharp через Newtonsoft.Json.</summary>
	public static class JsonExtensions
	{
		/// <summary>Объект из строки JSON.</summary>
		public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

		/// <summary>
		/// Ответ с разобранным телом: поля ответа копируются, <c>Data</c> — тело как <typeparamref name="T"/> (null, если тела нет или оно не JSON этого вида).
		/// </summary>
		internal static RestResponse<T> WithData<T>(this RestResponse response)
		{
			var typed = new RestResponse<T>(response.Request)
			{
				Content = response.Content,
				ContentType = response.ContentType,
				StatusCode = response.StatusCode,
				StatusDescription = response.StatusDescription,
				IsSuccessStatusCode = response.IsSuccessStatusCode,
				ResponseStatus = response.ResponseStatus,
				ErrorMessage = response.ErrorMessage,
				ErrorException = response.ErrorException,
				ResponseUri = response.ResponseUri,
				Headers = response.Headers
			};

			if (!string.IsNullOrWhiteSpace(response.Content))
			{
				try
				{
					typed.Data = response.Content.FromJson<T>();
				}
				catch (JsonException e)
				{
					typed.ErrorException = e;
					typed.ErrorMessage = e.Message;
				}
			}

			return typed;
		}
	}
}
