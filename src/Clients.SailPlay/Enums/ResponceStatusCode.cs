namespace Clients.SailPlay.Enums
{
	/// <summary>
	/// Коды ошибок SailPlay (поле "status_code").
	/// </summary>
	public enum ResponceStatusCode
	{
		/// <summary>Гость не найден.</summary>
		NotFound = -4000,
		/// <summary>Покупка создана, но чек (QR) по ней не выдан: покупку нужно удалить.</summary>
		QrNotIssued = -5010
	}
}
