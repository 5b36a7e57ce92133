namespace Plugin.Sdk.Enums
{
	/// <summary>Вид класса, который SDK создаёт при старте.</summary>
	public enum PrecreationKind
	{
		/// <summary>Обработчик событий.</summary>
		EventsHandler,

		/// <summary>Воркер.</summary>
		Worker,

		/// <summary>Платёжная система (регистрируется в iiko).</summary>
		PaymentProcessor,

		/// <summary>Обработчик кассовых заданий (регистрируется в iiko).</summary>
		ChequeTaskProcessor,

		/// <summary>Прочее.</summary>
		Other
	}
}
