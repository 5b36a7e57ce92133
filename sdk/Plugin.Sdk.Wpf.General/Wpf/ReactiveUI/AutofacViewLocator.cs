using System;
using Autofac;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ReactiveUI
{
	/// <summary>Находит представление модели (IViewFor&lt;модель&gt;) в контейнере Autofac: так представления получают зависимости в конструкторе.</summary>
	public sealed class AutofacViewLocator : IViewLocator
	{
		private readonly ILifetimeScope _scope;

		/// <summary>Создаёт поиск по контейнеру.</summary>
		public AutofacViewLocator(ILifetimeScope scope) => _scope = scope;

		/// <summary>Представление для модели или null, если оно не зарегистрировано.</summary>
		public IViewFor ResolveView<T>(T viewModel, string contract = null)
		{
			if (viewModel == null)
				return null;

			var viewType = typeof(IViewFor<>).MakeGenericType(viewModel.GetType());
			return _scope.ResolveOptional(viewType) as IViewFor;
		}
	}
}
