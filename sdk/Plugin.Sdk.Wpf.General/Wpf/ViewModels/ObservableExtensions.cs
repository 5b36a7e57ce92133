using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace Plugin.Sdk.Wpf.ViewModels
{
	/// <summary>Расширения наблюдаемых последовательностей для моделей представлений.</summary>
	public static class ObservableExtensions
	{
		/// <summary>Запускает последовательность (например, выполнение команды) без отмены; результат можно ожидать.</summary>
		public static AsyncSubject<T> RunAsync<T>(this IObservable<T> source) => source.RunAsync(CancellationToken.None);
	}
}
