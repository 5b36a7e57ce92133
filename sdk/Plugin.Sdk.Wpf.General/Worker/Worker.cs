using System;
using System.Threading;
using Awesome.Worker.Abstractions;
using Awesome.Worker.Extensions;
using Serilog;

namespace Awesome.Worker
{
	/// <summary>Состояние воркера.</summary>
	public enum WorkerState
	{
		/// <summary>Остановлен.</summary>
		Stopped,

		/// <summary>Ждёт следующего запуска.</summary>
		Waiting,

		/// <summary>Выполняет работу.</summary>
		Running
	}
}

namespace Awesome.Worker.Abstractions
{
	/// <summary>Периодическая фоновая работа.</summary>
	public interface IWorker : IDisposable
	{
		/// <summary>Имя воркера.</summary>
		string Name { get; }

		/// <summary>Интервал между запусками.</summary>
		TimeSpan Interval { get; }

		/// <summary>Состояние.</summary>
		WorkerState State { get; }

		/// <summary>Запустить (первый проход сразу, затем каждые <see cref="Interval"/>).</summary>
		void Start();

		/// <summary>Остановить.</summary>
		void Stop();

		/// <summary>Один проход работы.</summary>
		void Elapsed();
	}
}

namespace Awesome.Worker.Extensions
{
	/// <summary>Расширения журнала для воркеров.</summary>
	public static class WorkerLoggerExtensions
	{
		/// <summary>Журнал с именем воркера в свойстве WorkerName.</summary>
		public static ILogger ForWorker(this ILogger logger, string name) => logger.ForContext("WorkerName", name);
	}
}

namespace Awesome.Worker.Base
{
	/// <summary>Основа воркера: таймер, проходы без наложения, ошибки прохода в журнал.</summary>
	public abstract class BaseWorker : IWorker
	{
		private readonly object _sync = new object();
		private Timer _timer;
		private int _running;

		/// <summary>Воркер <paramref name="name"/> с интервалом <paramref name="interval"/>.</summary>
		protected BaseWorker(string name, TimeSpan interval, ILogger logger)
		{
			Name = name;
			Interval = interval;
			Logger = logger.ForWorker(name);
		}

		/// <inheritdoc />
		public string Name { get; }

		/// <inheritdoc />
		public TimeSpan Interval { get; }

		/// <summary>Журнал воркера.</summary>
		protected ILogger Logger { get; }

		/// <inheritdoc />
		public WorkerState State => _running == 1 ? WorkerState.Running : _timer == null ? WorkerState.Stopped : WorkerState.Waiting;

		/// <inheritdoc />
		public void Start()
		{
			lock (_sync)
			{
				_timer ??= new Timer(_ => Tick(), null, TimeSpan.Zero, Interval);
			}
		}

		/// <inheritdoc />
		public void Stop()
		{
			lock (_sync)
			{
				_timer?.Dispose();
				_timer = null;
			}
		}

		/// <inheritdoc />
		public abstract void Elapsed();

		private void Tick()
		{
			if (Interlocked.Exchange(ref _running, 1) == 1)
			{
				return;
			}
			try
			{
				Elapsed();
			}
			catch (Exception e)
			{
				Logger.Error(e, "[{WorkerName}] Ошибка прохода: {ErMsg}", Name, e.Message);
			}
			finally
			{
				Interlocked.Exchange(ref _running, 0);
			}
		}

		/// <summary>Остановить воркер.</summary>
		public void Dispose() => Stop();
	}
}
