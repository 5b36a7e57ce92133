/*
 * Answers two questions about the screen the front end is showing, using a screen name that other
 * code keeps in the shared cache under "current-iiko-screen" without the leading "I".
 * IsOrderOpened checks that name against a set of interfaces that show an order, and IsCurrent
 * compares it with a given screen interface. For example, IOrderPayScreen becomes
 * "OrderPayScreen".
 */
using LazyCache;
using Resto.Front.Api.Data.Screens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Plugin.App.Helpers
{
    public static class IikoScreenHelper
    {
        /// <summary>
        /// Built once from every loaded assembly. If an assembly fails to load some types, the
        /// types that did load are still scanned.
        /// </summary>
        private static readonly HashSet<string> _screensWithOrder = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsInterface && typeof(IScreenWithOrder).IsAssignableFrom(t))
                .Select(t => t.Name)
                .ToHashSet();
        /// <summary>
        /// Проверка на то, что текущий экран - это экран где открыт заказ
        /// </summary>
        public static bool IsOrderOpened(IAppCache appCache)
        {
            string className = appCache.Get<string>("current-iiko-screen");
            // The cache holds the name without the prefix, so "I" is added back to match an
            // interface name in the set.
            className = "I" + className;
            return _screensWithOrder.Contains(className);
        }

        public static bool IsCurrent<T>(IAppCache appCache)
            where T : IScreen
        {
            string className = typeof(T).Name;
            if (className.StartsWith("I"))
            {
                // Removes one leading "I" to match the cached form.
                className = className.Substring(1);
            }
            return appCache.Get<string>("current-iiko-screen") == className;
        }
    }
}
