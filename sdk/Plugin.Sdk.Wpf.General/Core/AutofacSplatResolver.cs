/*
 * Connects Splat's service locator to the plugin's Autofac container. A request without a
 * contract, for a type the container knows, is resolved from the container. Every other request,
 * and every registration change, goes to the locator that was active before. The entry point
 * installs this resolver after building the container and puts the previous locator back on
 * dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Splat;

namespace Plugin.Sdk
{
	/// <summary>Локатор Splat: без контракта отдаёт зарегистрированное в контейнере плагина, остальное — прежнему локатору.</summary>
	internal sealed class AutofacSplatResolver : IDependencyResolver
	{
		/// <summary>
		/// Only read here. Dispose below is empty, so disposing the container is left to whoever
		/// built it.
		/// </summary>
		private readonly IContainer _container;
		private readonly IDependencyResolver _fallback;

		public AutofacSplatResolver(IContainer container, IDependencyResolver fallback)
		{
			_container = container;
			_fallback = fallback;
		}

		/// <summary>
		/// A non-null contract or a null serviceType always goes to the fallback, because named
		/// contracts are never looked up in the container.
		/// </summary>
		public object GetService(Type serviceType, string contract = null) =>
			contract == null && serviceType != null && _container.IsRegistered(serviceType)
				? _container.Resolve(serviceType)
				: _fallback.GetService(serviceType, contract);

		public IEnumerable<object> GetServices(Type serviceType, string contract = null)
		{
			if (contract == null && serviceType != null && _container.IsRegistered(serviceType))
			{
				// Resolving IEnumerable of serviceType returns every container registration of
				// that type, so two IViewFor<X> views give two items. ToList materializes them
				// before returning.
				var all = (IEnumerable)_container.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
				return all.Cast<object>().ToList();
			}
			return _fallback.GetServices(serviceType, contract);
		}

		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, the fallback is asked only when the container
		/// check fails.
		/// </summary>
		public bool HasRegistration(Type serviceType, string contract = null) =>
			contract == null && serviceType != null && _container.IsRegistered(serviceType) || _fallback.HasRegistration(serviceType, contract);

		/// <summary>
		/// New registrations go only to the fallback, so they never shadow types the container
		/// already holds, since GetService checks the container first.
		/// </summary>
		public void Register(Func<object> factory, Type serviceType, string contract = null) => _fallback.Register(factory, serviceType, contract);

		public void UnregisterCurrent(Type serviceType, string contract = null) => _fallback.UnregisterCurrent(serviceType, contract);

		public void UnregisterAll(Type serviceType, string contract = null) => _fallback.UnregisterAll(serviceType, contract);

		public IDisposable ServiceRegistrationCallback(Type serviceType, string contract, Action<IDisposable> callback) =>
			_fallback.ServiceRegistrationCallback(serviceType, contract, callback);

		/// <summary>
		/// Neither the container nor the fallback locator is disposed here.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
