namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Сервис проверки введённых и отсканированных значений
	/// </summary>
	public interface IValidateService
	{
		/// <summary>
		/// Код Toppen
		/// </summary>
		bool ToppenCheckin(string scannedCode);

		/// <summary>
		/// Код быстрого чекина
		/// </summary>
		bool QuickCheckin(string scannedCode);

		/// <summary>
		/// Номер телефона
		/// </summary>
		bool Phone(string phoneNumber);

		/// <summary>
		/// Номер карты
		/// </summary>
		bool Card(string cardNumber);
	}
}
