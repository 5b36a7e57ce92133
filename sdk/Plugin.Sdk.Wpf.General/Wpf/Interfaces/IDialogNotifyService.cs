using System;

namespace Plugin.Sdk.Wpf.Interfaces
{
	/// <summary>События открытых окон диалогов.</summary>
	public interface IDialogNotifyService
	{
		/// <summary>Коды, считанные сканером штрихкодов, пока открыто окно диалога.</summary>
		IObservable<string> BarcodeScanned { get; }
	}
}
