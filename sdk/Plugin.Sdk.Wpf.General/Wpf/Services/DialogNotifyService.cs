using System;
using System.Reactive.Subjects;
using System.Text;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf.Services
{
	/// <summary>Собирает ввод сканера штрихкодов (быстрый ввод символов с Enter в конце) в окнах диалогов.</summary>
	public sealed class DialogNotifyService : IDialogNotifyService, IDisposable
	{
		/// <summary>Наибольшая пауза между символами сканера.</summary>
		private static readonly TimeSpan KeyInterval = TimeSpan.FromMilliseconds(80);

		/// <summary>Наименьшая длина кода.</summary>
		private const int MinLength = 3;

		private readonly Subject<string> _scanned = new();
		private readonly StringBuilder _buffer = new();
		private DateTime _lastInput;

		/// <summary>Коды, считанные сканером штрихкодов, пока открыто окно диалога.</summary>
		public IObservable<string> BarcodeScanned => _scanned;

		/// <summary>Принимает символы, введённые в окне: после паузы дольше, чем у сканера, код начинается заново.</summary>
		public void AcceptText(string text, DateTime time)
		{
			if (time - _lastInput > KeyInterval)
				_buffer.Clear();

			_buffer.Append(text);
			_lastInput = time;
		}

		/// <summary>Принимает Enter: если перед ним символы шли со скоростью сканера, публикует код и возвращает true.</summary>
		public bool AcceptEnter(DateTime time)
		{
			var code = _buffer.ToString();
			_buffer.Clear();
			if (code.Length < MinLength || time - _lastInput > KeyInterval)
				return false;

			_scanned.OnNext(code);
			return true;
		}

		/// <summary>Завершает поток кодов.</summary>
		public void Dispose()
		{
			_scanned.OnCompleted();
			_scanned.Dispose();
		}
	}
}
