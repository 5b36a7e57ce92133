// Стенд вместо клиента терминального сервиса разработчика SDK: настройки подключения терминала.
using System;

namespace TerminalService.Sdk.Interfaces
{
	/// <summary>Настройки терминала в терминальном сервисе.</summary>
	public interface ITerminalServiceConfiguration
	{
		/// <summary>Идентификатор устройства (терминала) в сервисе.</summary>
		Guid DeviceGuid { get; }
	}
}
