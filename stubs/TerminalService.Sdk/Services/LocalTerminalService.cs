// Стенд вместо терминального сервиса разработчика SDK: конфигурация из локального JSON-файла, задачи ставятся в процессе.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Helpers;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Services
{
	/// <summary>
	/// Терминальный сервис в процессе. Файл (<see cref="FileName"/>) хранит
	/// <c>{ "DeviceGuid": "...", "Configuration": { ... } }</c>: конфигурацию компонента, которую сервис раздаёт подписчикам.
	/// </summary>
	public sealed class LocalTerminalService : ITerminalService, ITerminalServiceConfiguration
	{
		/// <summary>Имя файла стенда в папке конфигураций.</summary>
		public const string FileName = "terminal_service.json";

		private readonly object _sync = new object();
		private readonly string _path;
		private readonly JObject _state;
		private readonly List<Action<JToken>> _configSubscribers = new List<Action<JToken>>();
		private readonly List<KeyValuePair<string, Action<Guid, JToken>>> _taskSubscribers = new List<KeyValuePair<string, Action<Guid, JToken>>>();
		private readonly ConcurrentDictionary<Guid, TerminalTaskResult> _results = new ConcurrentDictionary<Guid, TerminalTaskResult>();
		private readonly ConcurrentDictionary<string, string> _attributes = new ConcurrentDictionary<string, string>();

		/// <summary>Открыть стенд над файлом <paramref name="path"/> (нет файла — пустая конфигурация и новый идентификатор устройства).</summary>
		public LocalTerminalService(string path)
		{
			_path = path;
			_state = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
			if (_state["DeviceGuid"] == null)
			{
				_state["DeviceGuid"] = Guid.NewGuid().ToString();
				Write();
			}
			DeviceGuid = _state["DeviceGuid"].ToObject<Guid>();
		}

		/// <inheritdoc />
		public Guid DeviceGuid { get; }

		/// <summary>Атрибуты терминала, которые прислал плагин.</summary>
		public IReadOnlyDictionary<string, string> Attributes => _attributes;

		/// <inheritdoc />
		public IDisposable SubscribeTaskCreated<T>(string method, Action<TerminalTask<T>> handler)
		{
			var entry = new KeyValuePair<string, Action<Guid, JToken>>(method, (id, payload) =>
				handler(new TerminalTask<T> { Id = id, Method = method, Payload = TerminalTaskHelper.Convert<T>(payload) }));
			lock (_sync)
			{
				_taskSubscribers.Add(entry);
			}
			return Disposable.Create(() => { lock (_sync) { _taskSubscribers.Remove(entry); } });
		}

		/// <inheritdoc />
		public Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object result)
		{
			_results[taskId] = new TerminalTaskResult { TaskId = taskId, Status = status, Result = JsonConvert.SerializeObject(result) };
			return Task.CompletedTask;
		}

		/// <inheritdoc />
		public IDisposable SubscribeUpdateConfiguration<T>(Action<T> handler)
		{
			Action<JToken> entry = json => handler(TerminalTaskHelper.Convert<T>(json));
			JToken current;
			lock (_sync)
			{
				_configSubscribers.Add(entry);
				current = _state["Configuration"];
			}
			if (current != null)
			{
				entry(current);
			}
			return Disposable.Create(() => { lock (_sync) { _configSubscribers.Remove(entry); } });
		}

		/// <inheritdoc />
		public Task UpdateAttributesAsync(IEnumerable<KeyValuePair<string, string>> attributes, CancellationToken cancellationToken)
		{
			foreach (var attribute in attributes)
			{
				_attributes[attribute.Key] = attribute.Value;
			}
			return Task.CompletedTask;
		}

		/// <summary>Сменить конфигурацию компонента (JSON): записать в файл и разослать подписчикам.</summary>
		public void UpdateConfiguration(string json)
		{
			var configuration = JToken.Parse(json);
			Action<JToken>[] subscribers;
			lock (_sync)
			{
				_state["Configuration"] = configuration;
				Write();
				subscribers = _configSubscribers.ToArray();
			}
			foreach (var subscriber in subscribers)
			{
				subscriber(configuration);
			}
		}

		/// <summary>Поставить задачу: подписчики метода получают её сразу; возвращает идентификатор задачи.</summary>
		public Guid PostTask(string method, string payloadJson)
		{
			var id = Guid.NewGuid();
			var payload = string.IsNullOrEmpty(payloadJson) ? null : JToken.Parse(payloadJson);
			Action<Guid, JToken>[] handlers;
			lock (_sync)
			{
				handlers = _taskSubscribers.Where(x => x.Key == method).Select(x => x.Value).ToArray();
			}
			foreach (var handler in handlers)
			{
				try
				{
					handler(id, payload);
				}
				catch (Exception e)
				{
					TaskCompleteAsync(id, TerminalTaskStatus.Failed, new { error_message = e.Message });
				}
			}
			return id;
		}

		/// <summary>Итог задачи или null, пока терминал его не прислал.</summary>
		public TerminalTaskResult GetTaskResult(Guid taskId) => _results.TryGetValue(taskId, out var result) ? result : null;

		private void Write()
		{
			var directory = Path.GetDirectoryName(_path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			File.WriteAllText(_path, _state.ToString(Formatting.Indented));
		}
	}
}
