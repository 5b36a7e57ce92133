namespace Clients.SailPlay.Enums
{
	/// <summary>
	/// Коды ошибок SailPlay (поле "status_code").
	/// Все имена «гость не найден» означают один ответ SailPlay и имеют одно значение.
	/// </summary>
	public enum ResponceStatusCode
	{
		/// <summary>Гость не найден.</summary>
		NotFound = -4000,
		/// <summary>То же, что <see cref="NotFound"/>: по телефону гость не найден.</summary>
		Error_PhoneNotFound = NotFound,
		/// <summary>То же, что <see cref="NotFound"/>: не удалось найти по карте.</summary>
		UnableFindByCard = NotFound,
		/// <summary>То же, что <see cref="NotFound"/>: не удалось найти по телефону.</summary>
		UnableFindByPhone = NotFound,
		/// <summary>Покупка создана, но чек (QR) по ней не выдан: покупку нужно удалить.</summary>
		QrNotIssued = -5010
	}
}
