/*
 * Checks that the progress bar message is shown only while the window's composite disposable is
 * still alive.
 */
using System.Reactive.Disposables;
using Plugin.App.Extensions;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Tests.Orders
{
	public class ProgressMessageTests
	{
		private readonly HostViewManager _viewManager = new FrontHost().ViewManager;

		[Fact]
		public void ProgressMessageIsShownWhileWindowIsAlive()
		{
			_viewManager.SafeChangeProgressBarMessage("Поиск гостя", new CompositeDisposable(), null);

			Assert.Contains("Индикатор: Поиск гостя", _viewManager.Shown);
		}

		[Fact]
		public void ProgressMessageIsSkippedAfterWindowClosed()
		{
			var disposables = new CompositeDisposable();
			// Disposing in advance stands for a window that has already closed.
			disposables.Dispose();

			_viewManager.SafeChangeProgressBarMessage("Поиск гостя", disposables, null);

			Assert.Empty(_viewManager.Shown);
		}
	}
}
