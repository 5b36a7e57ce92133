namespace Plugin.Sdk.Models.Payload
{
	/// <summary>Ответ типизированной внешней операции SDK: данные или текст ошибки.</summary>
	public sealed class ExternalOperationResponse<T>
	{
		/// <summary>Результат операции.</summary>
		public T Data { get; set; }

		/// <summary>Ошибка обработчика или null.</summary>
		public string Error { get; set; }
	}
}
