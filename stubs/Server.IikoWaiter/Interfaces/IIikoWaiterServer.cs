// Стенд вместо сервера iikoWaiter: управление сервером точек лояльности.
namespace Server.IikoWaiter.Interfaces
{
	/// <summary>Сервер, на котором плагин размещает точки внешней лояльности для iikoWaiter.</summary>
	public interface IIikoWaiterServer
	{
		/// <summary>Запустить на адресе.</summary>
		void Start(string host, int port);

		/// <summary>Остановить.</summary>
		void Stop();

		/// <summary>Перезапустить на новом адресе.</summary>
		void Restart(string host, int port);
	}
}
