using System;

namespace Plugin.Sdk.Interfaces
{
	/// <summary>Обработчик событий iiko: создаётся при старте, подписки снимает в Dispose.</summary>
	public interface IEventsHandler : IDisposable
	{
	}
}
