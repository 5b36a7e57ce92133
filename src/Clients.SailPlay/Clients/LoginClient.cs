using Clients.SailPlay.Base;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Clients
{
	/// <summary>Клиент входа магазина в SailPlay.</summary>
	public class LoginClient : SailPlayClientBase, ILoginClient
	{
		/// <summary>Клиент для настроек <paramref name="sailPlayConfig"/> (имя параметра использует диагностика при разрешении).</summary>
		public LoginClient(SailPlayConfig sailPlayConfig)
			: base(sailPlayConfig, null)
		{
		}

		/// <inheritdoc />
		public RestResponse<LoginResponceContent> Login() => RequestLogin();
	}
}
