using System.Collections.Generic;
using Autofac;

namespace Plugin.Sdk.Interfaces
{
	/// <summary>Описание плагина для SDK: регистрации, теги журнала, остановка.</summary>
	public interface IFrontPlugin
	{
		/// <summary>Теги, которые SDK добавляет к каждой записи журнала.</summary>
		Dictionary<string, string> GetTags(IComponentContext context);

		/// <summary>Собственные регистрации плагина.</summary>
		void Configuration(ContainerBuilder builder);

		/// <summary>Вызывается при остановке, до освобождения контейнера.</summary>
		void Stop(IContainer container);
	}
}
