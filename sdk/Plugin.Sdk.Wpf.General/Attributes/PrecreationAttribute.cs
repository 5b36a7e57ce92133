using System;

namespace Plugin.Sdk.Attributes
{
	/// <summary>Класс плагина, который SDK создаёт сразу при старте (обработчики событий, воркеры, процессоры оплат и чеков).</summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class PrecreationAttribute : Attribute
	{
	}
}
