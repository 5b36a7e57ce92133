/*
 * Updates the progress bar message only while the given disposables are still alive and a view
 * manager exists. Any exception is logged instead of being passed up to the caller.
 */
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive.Disposables;

namespace Plugin.App.Extensions {
    public static class ViewManagerExtensions {
        public static void SafeChangeProgressBarMessage(this IViewManager viewManager, string message, CompositeDisposable disposables, ILogger logger) {
            try {
                // Disposed disposables mean the owning operation has ended, so the message is
                // skipped silently.
                if (disposables == null || disposables.IsDisposed) {
                    return;
                }

                if (viewManager == null) {
                    return;
                }

                viewManager.ChangeProgressBarMessage(message);
            }
            catch (Exception ex) {
                logger.Error(ex, "Обращение к ViewManager выдало ошибку {ErrorMessage}", ex.Message);
            }
        }
    }
}
