// Стенд вместо сервера iikoWaiter: регистрация сервера и обработчика плагина в Autofac.
using Autofac;
using Server.IikoWaiter.Interfaces;
using Server.IikoWaiter.Services;

namespace Server.IikoWaiter.Extensions
{
	/// <summary>Подключение сервера iikoWaiter к контейнеру плагина.</summary>
	public static class IikoWaiterContainerExtensions
	{
		/// <summary>Зарегистрировать сервер и обработчик запросов <typeparamref name="TIntegration"/>.</summary>
		public static ContainerBuilder AddIikoWaiter<TIntegration>(this ContainerBuilder builder)
			where TIntegration : IIikoWaiterIntegrationService
		{
			builder.RegisterType<TIntegration>().As<IIikoWaiterIntegrationService>().SingleInstance();
			builder.RegisterType<IikoWaiterServer>().As<IIikoWaiterServer>().AsSelf().SingleInstance();
			return builder;
		}
	}
}
