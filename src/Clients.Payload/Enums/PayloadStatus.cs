namespace Clients.Payload.Enums
{
	/// <summary>Итог чтения записи из хранилища данных QR-кодов.</summary>
	public enum PayloadStatus
	{
		/// <summary>Запись найдена.</summary>
		Found,
		/// <summary>Записи нет или её срок истёк.</summary>
		NotFound
	}
}
