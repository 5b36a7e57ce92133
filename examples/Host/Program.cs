/*
 * Drives the plugin from the console in place of iiko Front. It writes a plugin configuration
 * file, starts FrontHost with a new Plugin.EntryPoint and resolves LocalTerminalService from the
 * plugin container. It then runs one cashier action per standard input line, choosing the action
 * by the line's first word. The current order in the order variable is shared by all actions.
 * After each action, it echoes the host messages and printouts added during that action, then
 * shows the current order as re-read from the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using TerminalService.Sdk.Services;

namespace Host
{
	/// <summary>
	/// Пример хоста: выполняет роль iiko Front для плагина — создаёт стенд iiko, пишет конфигурацию плагина,
	/// создаёт Plugin.EntryPoint и выполняет действия кассира, по одному в строке стандартного ввода.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Printed at startup and again for any unknown command.
		/// </summary>
		private const string Help = @"Действия:
  order                       новый заказ (становится текущим)
  select <номер>              сделать текущим заказ с этим номером
  item <товар> [кол-во]       добавить блюдо в текущий заказ
  client <имя> <телефон> [карта]  гость iiko в текущий заказ
  button <надпись>            нажать кнопку плагина на экране заказа
  menu <надпись>              нажать кнопку плагина в меню плагинов
  scan <код>                  отсканировать код на экране заказа
  pay                         перейти к оплате
  bill | unbill               напечатать пречек | отменить пречек
  points <сумма>              добавить оплату баллами SailPlay
  writeoff <баллы>            списать баллы в текущем заказе (задача write_off_points)
  close                       оплатить остаток наличными и закрыть заказ
  storno                      сторнировать текущий заказ
  split                       разделить текущий заказ по кассам (номера дочерних заказов)
  waiterscan <телефон|карта>  iikoWaiter отсканировал гостя: записать значение во внешние данные текущего заказа
  delivery <телефон> <блюда через запятую> | delivery  заказ доставки без источника (ждали час назад) | доставить текущий сейчас
  task <метод> <json>         задача терминального сервиса ({order} в json — id текущего заказа)
  config <json>               изменить конфигурацию плагина (поля сливаются с текущей)
  op <служба> <операция> <json>  вызвать внешнюю операцию
  waiter <запрос> [json]      запрос iikoWaiter по текущему заказу: checkin {""Value"":""телефон""}, cancelcheckin, loyalty, paymentlimits
  diag                        собрать диагностику терминала
  answer <текст>              ответ на следующий диалог (например, PIN-код: кассир 1111, администратор 9999)
  wait <секунды>              подождать
  show                        показать текущий заказ
  quit                        остановить плагин и выйти";

		/// <summary>
		/// Точка входа: [адрес сервера SailPlay] [папка конфигурации]
		/// </summary>
		public static int Main(string[] args)
		{
			var server = args.Length > 0 ? args[0] : "https://localhost:5443";
			// Without a second argument, configuration goes to a sailplay-host folder under the
			// system temp directory.
			var configs = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "sailplay-host");
			Directory.CreateDirectory(configs);
			var config = new JObject
			{
				["FirstSailPlayAccount"] = new JObject { ["Server"] = server, ["StoreDepartmentId"] = "1001", ["StoreDepartmentKey"] = "demo-key", ["PinCode"] = "1234" },
				["ToppenConfig"] = new JObject { ["UseToppenSms"] = true, ["Server"] = server + "/toppen", ["PayloadServer"] = server + "/payload" },
				["IsBonusesUse"] = true,
				["RegistrationEnabled"] = true
			};
			// The settings are nested under a Configuration key. The config command reads them
			// back from that key in the same file.
			File.WriteAllText(Path.Combine(configs, LocalTerminalService.FileName), new JObject { ["Configuration"] = config }.ToString());

			// Disposing the host also runs when quit returns from inside the loop.
			using (var host = new FrontHost { ConfigsDirectory = configs })
			{
				host.Start(() => new Plugin.EntryPoint());
				// Resolved only after Start, because the container belongs to the started plugin.
				var terminal = Plugin.App.PluginContext.Container.Resolve<LocalTerminalService>();
				Console.WriteLine("Плагин запущен. Кнопки на экране заказа: " + string.Join(", ", host.OrderEditButtons.Select(b => b.Caption))
					+ "; в меню плагинов: " + string.Join(", ", host.PluginsMenuButtons.Select(b => b.Caption)));
				Console.WriteLine(Help);
				// Stays null until order, select or delivery sets it. Actions that use it before
				// then fail, and the catch below reports the error.
				HostOrder order = null;
				string line;
				while ((line = Console.ReadLine()) != null)
				{
					// Splits off the command word, so "item Кофе латте 2" gives "item" and "Кофе
					// латте 2". An empty line gives a single empty part.
					var parts = line.Trim().Split(new[] { ' ' }, 2);
					// If there is no current order, the replacement value is null and each {order}
					// placeholder is removed.
					var rest = (parts.Length > 1 ? parts[1] : "").Replace("{order}", order?.Id.ToString());
					// Counts taken before the action, so only messages and printouts added by it
					// are echoed afterwards.
					var messages = host.Messages.Count;
					var printed = host.Printed.Count;
					try
					{
						switch (parts[0])
						{
							// Skips the echo and the order summary.
							case "": continue;
							case "quit": return 0;
							case "order": order = host.CreateOrder(); host.OpenOrder(order); break;
							case "select": order = host.Orders.First(x => x.Number == int.Parse(rest)); host.OpenOrder(order); break;
							case "item":
								// A trailing number is the amount: "Кофе латте 2" adds 2 of "Кофе
								// латте". "Кофе латте" fails to parse "латте", so the whole text
								// is the product and the amount is 1. The number is parsed with
								// the current culture.
								var cut = rest.LastIndexOf(' ');
								var amount = 1m;
								var counted = cut > 0 && decimal.TryParse(rest.Substring(cut + 1), out amount);
								host.AddItem(order, host.Product(counted ? rest.Substring(0, cut) : rest), counted ? amount : 1);
								break;
							case "client":
								// The name must be one word. Fewer than two words fails on c[1].
								var c = rest.Split(' ');
								host.SetClient(order, host.AddClient(c[0], c[1], c.Length > 2 ? c[2] : null));
								break;
							case "button": host.PressOrderButton(rest, order); break;
							case "menu": host.PressPluginsMenuButton(rest); break;
							case "scan": Console.WriteLine(host.ScanBarcode(order, rest) ? "Код обработан плагином" : "Код не обработан"); break;
							case "pay": Console.WriteLine(host.NavigateToPayment(order) ? "Экран оплаты" : "Переход к оплате отменён"); break;
							case "bill": host.PrintBill(order); break;
							case "unbill": host.CancelBill(order); break;
							// Fails if no payment type has the key sp_points.
							case "points": host.AddPayment(order, host.PaymentTypes.First(t => t.PaymentSystemKey == "sp_points"), decimal.Parse(rest)); break;
							// The argument is inserted unquoted as a JSON number, so "writeoff
							// 100" posts {"order_id":"<id>","bonuses_spend":100}.
							case "writeoff": Console.WriteLine(terminal.GetTaskResult(terminal.PostTask("write_off_points", $"{{\"order_id\":\"{order.Id}\",\"bonuses_spend\":{rest}}}"))?.Result); break;
							case "close": Console.WriteLine(host.PayAndClose(order) ? "Заказ закрыт" : "Заказ не закрыт"); break;
							case "storno": host.Storno(order); break;
							case "split": Console.WriteLine("Дочерние заказы: " + string.Join(", ", host.SplitByCashRegisters(order).Select(x => "№" + x.Number))); break;
							case "waiterscan": host.Operations.AddOrderExternalData("lorneno.iikowaiter.checkinscannedvalue", rest, false, order, host.Operations.GetCredentials()); break;
							case "delivery":
								// With no arguments, the current order must be a delivery order,
								// or the cast fails.
								if (rest == "") { host.ChangeDeliveryStatus((HostDeliveryOrder)order, DeliveryStatus.Closed, DateTime.Now); break; }
								var d = rest.Split(new[] { ' ' }, 2);
								// The order has no source and an expected time one hour in the
								// past. It becomes the current order.
								order = host.CreateDeliveryOrder(null, host.AddClient("Гость доставки", d[0]), DateTime.Now.AddHours(-1));
								foreach (var dish in d[1].Split(',').Select(x => x.Trim()))
									host.AddItem(order, host.Products.FirstOrDefault(x => x.Name == dish) ?? host.AddProduct(dish, "9" + host.Products.Count, 0m));
								break;
							case "task":
								var t = rest.Split(new[] { ' ' }, 2);
								// A missing JSON body defaults to an empty object.
								var id = terminal.PostTask(t[0], t.Length > 1 ? t[1] : "{}");
								var result = terminal.GetTaskResult(id);
								Console.WriteLine($"Задача {t[0]}: {result?.Status} {result?.Result}");
								break;
							case "config":
								// Falls back to an empty object if the file has no Configuration
								// object.
								var current = JObject.Parse(File.ReadAllText(Path.Combine(configs, LocalTerminalService.FileName)))["Configuration"] as JObject ?? new JObject();
								// Newtonsoft merge: nested objects merge recursively and the given
								// values override existing ones.
								current.Merge(JObject.Parse(rest));
								terminal.UpdateConfiguration(current.ToString());
								// Lists the buttons again so the effect of the new configuration
								// is visible.
								Console.WriteLine("Конфигурация обновлена. Кнопки на экране заказа: " + string.Join(", ", host.OrderEditButtons.Select(b => b.Caption)));
								break;
							case "op":
								// Splits into at most three parts, so the JSON may contain spaces.
								var o = rest.Split(new[] { ' ' }, 3);
								Console.WriteLine(host.CallExternalOperation(o[0], o[1], o.Length > 2 ? o[2] : "{}"));
								break;
							case "waiter":
								var w = rest.Split(new[] { ' ' }, 2);
								var reply = Plugin.App.PluginContext.Container.Resolve<Server.IikoWaiter.Services.IikoWaiterServer>().Handle(
									(Server.IikoWaiter.Services.IikoWaiterOperation)Enum.Parse(typeof(Server.IikoWaiter.Services.IikoWaiterOperation), w[0], true), order.Id, w.Length > 1 ? w[1] : null);
								Console.WriteLine($"iikoWaiter: {reply.StatusCode} {reply.Body}");
								break;
							case "diag":
								foreach (var item in Plugin.App.PluginContext.Container.Resolve<TerminalMonitoring.Sdk.Services.TerminalMonitor>().Collect())
									Console.WriteLine($"Диагностика {item.DiagnosticKey}: {(item.Success ? "успешно" : "ошибка")} {item.Description}");
								break;
							// Queued for the next dialog the plugin opens, such as a PIN prompt.
							case "answer": host.ViewManager.Answers.Enqueue(rest); break;
							case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest))); break;
							// Does nothing itself; the summary printed after the switch is the
							// output.
							case "show": break;
							// Help replaces the echo, and continue skips the order summary.
							default: Console.WriteLine(Help); continue;
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine($"Ошибка: {ex.GetType().Name}: {ex.Message}");
					}
					// Enumerates the live message list while holding its lock.
					lock (host.Messages)
						host.Messages.Skip(messages).ToList().ForEach(m => Console.WriteLine("Сообщение: " + m));
					host.Printed.Skip(printed).ToList().ForEach(p => Console.WriteLine("Печать:\n" + p));
					if (order != null)
						Console.WriteLine(Describe(host.FindOrder(order.Id)));
				}
			}
			return 0;
		}

		private static string Describe(HostOrder order)
		{
			// Only product items are listed. Discounts, payments and external data follow, each on
			// an indented line.
			var lines = order.ItemList.OfType<IOrderProductItem>().Select(i => $"  {i.Product.Name} x{i.Amount} = {i.ResultSum:0.00}")
				.Concat(order.Discounts.Select(d => $"  скидка {d.DiscountType.Name}: {d.DiscountSum:0.00}"))
				.Concat(order.PaymentList.Select(p => $"  оплата {p.Type.Name}: {p.Sum:0.00}"))
				.Concat(order.ExternalData.Select(e => $"  данные {e.Key} = {e.Value.Value}"));
			return $"Заказ №{order.Number} ({order.Status}), сумма {order.ResultSum:0.00}, гость: {string.Join(", ", order.CustomerIdList)}\n" + string.Join("\n", lines);
		}
	}
}
