// Замена ReactiveUI.Fody: атрибут [Reactive], по которому ткач из Weaver/ делает сеттер свойства уведомляющим.
using System;

namespace ReactiveUI.Fody.Helpers
{
	/// <summary>Помечает автосвойство наследника ReactiveObject: ткач заменяет его сеттер вызовом RaiseAndSetIfChanged.</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class ReactiveAttribute : Attribute
	{
	}
}
