// Замена сервера SailPlay: API v2 SailPlay, SMS-подтверждение Toppen и хранилище payload на локальном HTTPS, состояние в памяти из seed.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

// Listens only on localhost, on the configured port or 5443, with a self-signed certificate that
// is created on first start and reused from the PEM files after that. Every handler locks the
// single Store, so requests never change its collections at the same time. API requests combine
// query and form fields, with form values winning, and pass them to Store.Handle. Login returns a
// SHA-256 hash of the department's id, key and PIN, and every later call must send that same value
// as its token. Purchase calculation and creation share Compute, and deleting a purchase reverses
// its points and frees its promocodes. The /_stand routes let a test read the SMS texts sent to a
// phone and look up basket products.
var builder = WebApplication.CreateBuilder(args);
var port = int.Parse(builder.Configuration["port"] ?? "5443", CultureInfo.InvariantCulture);
var certPath = Path.GetFullPath(builder.Configuration["cert"] ?? "cert.pem");
var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var certificate = Certificates.LoadOrCreate(certPath);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(certificate)));

var store = new Store(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Store.Json));
var app = builder.Build();

app.MapMethods("/api/v2/{**path}", new[] { "GET", "POST" }, async (HttpContext context, string path) =>
{
	var fields = await Fields(context.Request);
	lock (store)
		return Results.Json(store.Handle(path.Trim('/'), fields));
});

app.MapPost("/toppen/otp/send", async (HttpContext context) =>
{
	var body = await JsonNode.ParseAsync(context.Request.Body);
	lock (store)
		return store.SendOtp(Store.Digits((string)body?["phone"]));
});

app.MapPost("/toppen/otp/verify", async (HttpContext context) =>
{
	var body = await JsonNode.ParseAsync(context.Request.Body);
	lock (store)
		return store.VerifyOtp(Store.Digits((string)body?["phone"]), (string)body?["code"]);
});

app.MapPut("/payload/{key}", async (HttpContext context, string key) =>
{
	var body = await JsonNode.ParseAsync(context.Request.Body);
	var seconds = (int?)body?["expiration"] ?? 0;
	if (body?["payload"] is not JsonObject payload || seconds <= 0)
		return Results.BadRequest("Нужны payload (объект) и expiration (секунды)");
	lock (store)
		store.Payloads[key] = (payload.DeepClone(), DateTime.UtcNow.AddSeconds(seconds));
	return Results.Json(new { status = "ok" });
});

app.MapGet("/payload/{key}", (string key) =>
{
	lock (store)
		return store.Payloads.TryGetValue(key, out var item) && item.Expires > DateTime.UtcNow
			? Results.Json(new { payload = item.Payload })
			: Results.NotFound();
});

app.MapGet("/_stand/sms", (string phone) =>
{
	lock (store)
		return Results.Json(new { messages = store.Sms.Where(x => x.Phone == Store.Digits(phone)).Select(x => x.Text).ToList() });
});

app.MapGet("/_stand/basket/{sku}", (string sku) =>
{
	lock (store)
		return store.Products.TryGetValue(sku, out var product) ? Results.Json(new { name = product.Name, category_sku = product.Parent }) : Results.NotFound();
});

Console.WriteLine($"Замена SailPlay слушает https://localhost:{port}/, сертификат {certPath}");
app.Run();

static async Task<Dictionary<string, string>> Fields(HttpRequest request)
{
	var fields = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
	if (request.HasFormContentType)
		foreach (var field in await request.ReadFormAsync())
			fields[field.Key] = field.Value.ToString();
	return fields;
}

/// <summary>Самоподписанный сертификат для localhost: создаётся один раз и лежит в PEM рядом с ключом.</summary>
static class Certificates
{
	public static X509Certificate2 LoadOrCreate(string certPath)
	{
		var keyPath = Path.ChangeExtension(certPath, ".key");
		if (File.Exists(certPath) && File.Exists(keyPath))
			return X509Certificate2.CreateFromPemFile(certPath, keyPath);

		using var rsa = RSA.Create(2048);
		var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		var names = new SubjectAlternativeNameBuilder();
		names.AddDnsName("localhost");
		names.AddIpAddress(IPAddress.Loopback);
		request.CertificateExtensions.Add(names.Build());
		request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
		request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
		var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
		Directory.CreateDirectory(Path.GetDirectoryName(certPath));
		File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
		File.WriteAllText(certPath, certificate.ExportCertificatePem());
		return X509Certificate2.CreateFromPemFile(certPath, keyPath);
	}
}

/// <summary>Начальные данные: магазины, правила баллов, акции, промокоды, категории тегов и гости.</summary>
record Seed(List<Department> Departments, Rules Rules, List<ActionDef> Actions, List<PromoDef> Promocodes,
	List<TagCategoryDef> TagCategories, List<string> PurchaseAttributes, List<User> Users);

record Department(string Id, string Key, string Pin, Dictionary<string, string> Attributes);

/// <summary>Правила: процент начисления, доля чека, которую можно оплатить баллами, баллы за регистрацию.</summary>
record Rules(decimal AccrualPercent, decimal MaxPointsPercent, decimal RegistrationPoints);

/// <summary>Акция: по промокоду или сама по себе, скидка в процентах на товары (или весь чек), подарок от суммы, лимит на гостя.</summary>
record ActionDef(int Id, string Alias, string Name, string Description, int Status, bool Promocode, decimal DiscountPercent, List<string> Skus,
	decimal MinSum, string GiftSku, int? LimitCount, string Text, Dictionary<string, string> Attributes);

record PromoDef(string Number, int ActionId, string Phone, bool SingleUse);

record TagCategoryDef(string Id, string Name, List<string> Tags);

class User
{
	public long Id { get; set; }
	public string Phone { get; set; }
	public string OriginUserId { get; set; }
	public string FirstName { get; set; }
	public string MiddleName { get; set; }
	public string LastName { get; set; }
	public string Email { get; set; }
	public string BirthDate { get; set; }
	public int? Sex { get; set; }
	public decimal Points { get; set; }
	public HashSet<string> Tags { get; set; } = new();
	public Dictionary<string, string> Attributes { get; set; } = new();
	public Dictionary<string, string> Vars { get; } = new();
	public List<Dictionary<string, object>> History { get; } = new();
}

record Purchase(string OrderNum, User User, decimal Spent, decimal Accrued, List<int> Actions, List<string> Codes, Dictionary<string, decimal> Skus);

record Position(int Num, string Sku, string Name, decimal Price, decimal Quantity)
{
	public decimal Discount { get; set; }
	public decimal Points { get; set; }
	public decimal Left => Price - Discount - Points;
}

record CalcResult(List<Position> Positions, List<ActionDef> Applied, List<ActionDef> Possible, List<string> Codes, decimal MaxPoints, decimal Spent, decimal Accrued);

/// <summary>Состояние замены: гости, покупки, корзина товаров, коды SMS и записи payload.</summary>
class Store
{
	public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
	const int NotFound = -4000, AlreadyExists = -4001, BadToken = -7, BadLogin = -2, BadRequest = -1, NotEnoughPoints = -5001, PurchaseNotFound = -5002, PromocodeNotFound = -6001;

	readonly Seed _seed;
	readonly List<User> _users;
	readonly Dictionary<string, Purchase> _purchases = new();
	readonly List<string> _purchaseAttributes;
	readonly Dictionary<string, (string Name, string Parent)> _categories = new();
	public readonly Dictionary<string, (string Name, string Parent)> Products = new();
	readonly HashSet<string> _usedCodes = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, (string Code, DateTime Expires)> _otp = new();
	long _nextId = 1;

	public readonly Dictionary<string, (JsonNode Payload, DateTime Expires)> Payloads = new();
	public readonly List<(string Phone, string Text)> Sms = new();

	public Store(Seed seed)
	{
		_seed = seed;
		_users = seed.Users ?? new();
		_users.ForEach(u => u.Id = _nextId++);
		_purchaseAttributes = seed.PurchaseAttributes ?? new();
	}

	public static string Digits(string phone) => new((phone ?? string.Empty).Where(char.IsDigit).ToArray());

	static string Token(Department d) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{d.Id}|{d.Key}|{d.Pin}")));

	static object Ok(object extra = null)
	{
		var result = new Dictionary<string, object> { ["status"] = "ok" };
		if (extra != null)
			foreach (var p in extra.GetType().GetProperties())
				result[p.Name] = p.GetValue(extra);
		return result;
	}

	static object Error(int code, string message) => new { status = "error", status_code = code, message };

	public object Handle(string path, Dictionary<string, string> f)
	{
		string F(string name) => f.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v) ? v : null;

		if (path == "login")
		{
			var department = _seed.Departments.FirstOrDefault(d => d.Id == F("store_department_id"));
			return department != null && department.Key == F("store_department_key") && department.Pin == F("pin_code")
				? Ok(new { token = Token(department) })
				: Error(BadLogin, "Неверные данные магазина или PIN");
		}

		var dep = _seed.Departments.FirstOrDefault(d => d.Id == F("store_department_id"));
		if (dep == null || F("token") != Token(dep))
			return Error(BadToken, "Неверный токен");

		switch (path)
		{
			case "users/add":
				return AddUser(F("user_phone"), F("origin_user_id"), f);
			case "users/merge":
				return Merge(Find(null, F("from_origin_user_id")), Find(F("to_user_phone"), null));
			case "tags/categories/list":
				return Ok(new { data = _seed.TagCategories.Select(c => new { id = c.Id, name = c.Name }) });
			case "tags/list":
				var category = _seed.TagCategories.FirstOrDefault(c => c.Id == F("category_id"));
				return category == null ? Error(BadRequest, "Категория не найдена") : Ok(new { data = category.Tags.Select(t => new { name = t, is_category = false }) });
			case "purchases/calc":
			case "purchases/new":
				return Calc(path == "purchases/new", F);
			case "purchases/delete":
				return DeletePurchase(F("order_num"));
			case "purchases/purchase-attributes/list":
				return Ok(new { attributes = _purchaseAttributes.Select(a => new { alias = a, name = a }) });
			case "purchases/purchase-attributes/add":
				if (F("alias") == null || _purchaseAttributes.Contains(F("alias")))
					return Error(AlreadyExists, "Attribute already exists or alias is empty");
				_purchaseAttributes.Add(F("alias"));
				return Ok(new { attribute = new { alias = F("alias") } });
			case "promocodes/search":
				return SearchPromocode(F("number"), F("user_phone"));
			case "marketing-actions/list" when F("user_phone") == null && F("origin_user_id") == null:
				return Ok(new { marketing_action_items = _seed.Actions.Select(ActionItem) });
			case "basket/departments/list":
				return Ok(new { departments = _seed.Departments.Select(d => new { id = d.Id, attributes = d.Attributes.Select(a => new { attribute_name = a.Key, attribute_value = a.Value }) }) });
			case "basket/categories/add":
			case "basket/categories/edit":
				return Basket(_categories, path.EndsWith("add"), F("name"), F("sku"), F("parent_sku"), _categories, "Category");
			case "basket/products/add":
			case "basket/products/edit":
				return Basket(Products, path.EndsWith("add"), F("name"), F("sku"), F("category_sku"), _categories, "Product");
			case "users/send-sms-code":
				var code = RandomNumberGenerator.GetInt32(1000, 10000).ToString(CultureInfo.InvariantCulture);
				Sms.Add((Digits(F("user_phone")), $"Код подтверждения: {code}"));
				return Ok(new { sms_code = code });
		}

		var user = Find(F("user_phone"), F("origin_user_id"));
		if (user == null)
			return Error(NotFound, "User not found");

		switch (path)
		{
			case "users/info":
				return UserJson(user, F("history") == "1");
			case "users/update":
				SetFields(user, f);
				return UserJson(user, false);
			case "users/tags/add":
				List(F("tags")).ForEach(t => user.Tags.Add(t));
				return Ok();
			case "users/tags/delete":
				List(F("tags")).ForEach(t => user.Tags.Remove(t));
				return Ok();
			case "users/tags/list":
				var asked = F("tags") == null ? null : List(F("tags"));
				return Ok(new { events = user.Tags.Where(t => asked == null || asked.Contains(t)).Select(t => new { kind = "flag", is_chains_event = true, is_campaigns_event = true, name = t }) });
			case "users/custom-variables/add":
				user.Vars[F("name") ?? string.Empty] = F("value");
				return Ok();
			case "users/custom-variables/delete":
				return user.Vars.Remove(F("name") ?? string.Empty) ? Ok() : Error(BadRequest, "Variable not found");
			case "users/attributes":
				return Ok(new { result = UserAttributes(user) });
			case "users/actions-balance":
				return Ok(new
				{
					marketing_action_info = _seed.Actions.Where(a => a.Status == 2 && a.LimitCount.HasValue && Available(a, user))
						.Select(a => new { name = a.Name, remaining_count = Remaining(a, user) })
				});
			case "marketing-actions/list":
				return Ok(new { marketing_action_items = _seed.Actions.Where(a => Available(a, user)).Select(ActionItem) });
			case "promocodes/list-for-user":
				return Ok(new
				{
					promocodes = _seed.Promocodes.Where(p => p.Phone == user.Phone && !_usedCodes.Contains(p.Number))
						.Select(p => new { number = p.Number, possible_marketing_action = new[] { ActionOf(p) }.Select(a => new { id = a.Id, name = a.Name, alias = a.Alias, description = a.Description }) })
				});
		}

		return Error(BadRequest, $"Неизвестный метод {path}");
	}

	User Find(string phone, string card)
	{
		phone = Digits(phone);
		return phone.Length > 0 ? _users.FirstOrDefault(u => u.Phone == phone)
			: card != null ? _users.FirstOrDefault(u => u.OriginUserId == card)
			: null;
	}

	static List<string> List(string value)
	{
		if (value == null)
			return new();
		return value.TrimStart().StartsWith("[") ? JsonSerializer.Deserialize<List<string>>(value) : value.Split(',').Select(x => x.Trim()).ToList();
	}

	object AddUser(string phone, string card, Dictionary<string, string> f)
	{
		phone = Digits(phone);
		if (phone.Length == 0 && card == null)
			return Error(BadRequest, "Нужен телефон или карта");
		if ((phone.Length > 0 && Find(phone, null) != null) || (card != null && Find(null, card) != null))
			return Error(AlreadyExists, "User already exists");

		var user = new User { Id = _nextId++, Phone = phone.Length > 0 ? phone : null, OriginUserId = card, Points = _seed.Rules.RegistrationPoints };
		SetFields(user, f);
		user.History.Add(Row("registration", "Регистрация", null, (int)user.Points, 0, 0));
		_users.Add(user);
		return UserJson(user, false);
	}

	static void SetFields(User user, Dictionary<string, string> f)
	{
		if (f.TryGetValue("first_name", out var first)) user.FirstName = first;
		if (f.TryGetValue("last_name", out var last)) user.LastName = last;
		if (f.TryGetValue("middle_name", out var middle)) user.MiddleName = middle;
		if (f.TryGetValue("email", out var email)) user.Email = email;
		if (f.TryGetValue("sex", out var sex) && int.TryParse(sex, out var s)) user.Sex = s;
		if (f.TryGetValue("birth_date", out var birth) && DateTime.TryParseExact(birth, new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
			user.BirthDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	}

	object Merge(User from, User to)
	{
		if (from == null || to == null)
			return Error(NotFound, "User not found");
		if (from != to)
		{
			to.OriginUserId = from.OriginUserId;
			to.Points += from.Points;
			to.History.AddRange(from.History);
			to.Tags.UnionWith(from.Tags);
			foreach (var purchase in _purchases.Values.Where(p => p.User == from).ToList())
				_purchases[purchase.OrderNum] = purchase with { User = to };
			_users.Remove(from);
		}

		return UserJson(to, false);
	}

	object UserJson(User u, bool history)
	{
		var spent = u.History.Sum(h => Convert.ToDecimal(h["debited_points_delta"]));
		return Ok(new
		{
			id = u.Id, phone = u.Phone, origin_user_id = u.OriginUserId, first_name = u.FirstName, middle_name = u.MiddleName, last_name = u.LastName,
			email = u.Email, birth_date = u.BirthDate, sex = u.Sex,
			points = new { confirmed = u.Points, unconfirmed = 0, spent, total = u.Points + spent },
			history = history ? u.History : null
		});
	}

	static Dictionary<string, object> Row(string action, string name, string orderNum, int pointsDelta, int debited, decimal price) => new()
	{
		["action"] = action, ["action_date"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture), ["name"] = name,
		["order_num"] = orderNum, ["points_delta"] = pointsDelta, ["debited_points_delta"] = debited, ["price"] = price
	};

	object UserAttributes(User user)
	{
		// Любимые блюда считаются по покупкам гостя, остальные атрибуты заданы в seed.json.
		var favourite = string.Join(",", _purchases.Values.Where(p => p.User == user).SelectMany(p => p.Skus)
			.GroupBy(x => x.Key).OrderByDescending(g => g.Sum(x => x.Value)).Take(3).Select(g => g.Key));
		object Value(string s) => string.IsNullOrEmpty(s) ? Array.Empty<object>() : new[] { new { value = s } };
		return new
		{
			favourite_dish = Value(favourite),
			recommended_dish = Value(user.Attributes.GetValueOrDefault("recommended_dish")),
			bonus_dish = Value(user.Attributes.GetValueOrDefault("bonus_dish"))
		};
	}

	static object ActionItem(ActionDef a) => new { id = a.Id, status = a.Status, name = a.Name, attributes = a.Attributes ?? new() };

	ActionDef ActionOf(PromoDef p) => _seed.Actions.First(a => a.Id == p.ActionId);

	bool Available(ActionDef action, User user)
		=> action.Attributes?.GetValueOrDefault("Personal") != "1" || _seed.Promocodes.Any(p => p.ActionId == action.Id && p.Phone == user.Phone);

	int Remaining(ActionDef action, User user)
		=> Math.Max(0, action.LimitCount.Value - _purchases.Values.Count(p => p.User == user && p.Actions.Contains(action.Id)));

	bool CanApply(PromoDef p, string phone)
		=> ActionOf(p).Status == 2 && !(p.SingleUse && _usedCodes.Contains(p.Number)) && (p.Phone == null || p.Phone == Digits(phone));

	object SearchPromocode(string number, string phone)
	{
		var promo = _seed.Promocodes.FirstOrDefault(p => string.Equals(p.Number, number?.Trim(), StringComparison.OrdinalIgnoreCase));
		if (promo == null)
			return Error(PromocodeNotFound, "Promocode not found");
		var action = ActionOf(promo);
		return Ok(new
		{
			promocodes = new[]
			{
				new { number = promo.Number, can_be_applied = CanApply(promo, phone), marketing_action = new[] { new { id = action.Id, name = action.Name, alias = action.Alias } } }
			}
		});
	}

	object Calc(bool create, Func<string, string> f)
	{
		var user = Find(f("user_phone"), f("origin_user_id"));
		if (user == null && (f("user_phone") != null || f("origin_user_id") != null))
			return Error(NotFound, "User not found");
		if (f("cart") == null)
			return Error(BadRequest, "Пустая корзина");
		var orderNum = f("order_num");
		if (create && (orderNum == null || _purchases.ContainsKey(orderNum)))
			return Error(AlreadyExists, "Purchase with this order_num already exists or order_num is empty");

		var positions = JsonNode.Parse(f("cart")).AsObject().Select(x => new Position(
			int.Parse(x.Key, CultureInfo.InvariantCulture), (string)x.Value["sku"], (string)x.Value["name"],
			(decimal?)x.Value["price"] ?? 0, (decimal?)x.Value["quantity"] ?? 1)).ToList();
		var requested = create ? decimal.Parse(f("points_rate") ?? "0", CultureInfo.InvariantCulture)
			: f("use_points") == "1" ? decimal.Parse(f("requested_points") ?? "0", CultureInfo.InvariantCulture) : 0;
		var result = Compute(positions, List(f("promocodes")), user, requested);

		if (create && requested > result.MaxPoints)
			return Error(NotEnoughPoints, $"Нельзя списать {requested} баллов: доступно {result.MaxPoints}");

		if (create)
		{
			var paid = positions.Sum(p => p.Left);
			if (user != null)
			{
				user.Points += result.Accrued - result.Spent;
				user.History.Add(Row("purchase", "Покупка", orderNum, (int)result.Accrued, (int)result.Spent, paid));
			}

			_usedCodes.UnionWith(result.Codes);
			_purchases[orderNum] = new Purchase(orderNum, user, result.Spent, result.Accrued, result.Applied.Select(a => a.Id).ToList(), result.Codes,
				positions.Where(p => p.Sku != null).GroupBy(p => p.Sku).ToDictionary(g => g.Key, g => g.Sum(p => p.Quantity)));
			return Ok(new { purchase = new { order_num = orderNum, points_delta = result.Accrued, debited_points_delta = result.Spent, price = paid } });
		}

		return Ok(new
		{
			cart = new
			{
				positions = positions.Select(p => new
				{
					num = p.Num, price = p.Price, quantity = p.Quantity, discount = p.Discount, discount_points = p.Points, new_price = p.Left,
					product = new { sku = p.Sku, name = p.Name }
				}),
				total_points = result.Accrued,
				total_discount_points_max_for_user = (int)result.MaxPoints,
				text_blocks = result.Applied.Where(a => a.Text != null).Select(a => new { value = a.Text })
			},
			marketing_actions_applied = result.Applied.Select(a => new { name = a.Name, alias = a.Alias, attributes = a.Attributes ?? new() }),
			possible_marketing_actions = result.Possible.Select(a => new { name = a.Name, alias = a.Alias, rewards = new[] { new { skus = new[] { a.GiftSku } } } })
		});
	}

	/// <summary>Расчёт по правилам seed.json: скидки акций, подарок, предел списания от остатка чека и баланса, начисление от оплаченного.</summary>
	CalcResult Compute(List<Position> positions, List<string> codes, User user, decimal requested)
	{
		var applied = new List<ActionDef>();
		var possible = new List<ActionDef>();
		var usedCodes = new List<string>();
		var total = positions.Sum(p => p.Price);

		foreach (var action in _seed.Actions.Where(a => a.Status == 2))
		{
			var code = _seed.Promocodes.FirstOrDefault(p => p.ActionId == action.Id && codes.Contains(p.Number, StringComparer.OrdinalIgnoreCase) && CanApply(p, user?.Phone));
			if (action.Promocode && code == null)
				continue;
			if (action.LimitCount.HasValue && (user == null || Remaining(action, user) == 0))
				continue;
			if (total < action.MinSum)
			{
				if (action.GiftSku != null)
					possible.Add(action);
				continue;
			}

			var matching = positions.Where(p => action.Skus == null || action.Skus.Count == 0 || action.Skus.Contains(p.Sku)).ToList();
			foreach (var position in matching)
				position.Discount = Math.Min(position.Price, position.Discount + Math.Round(position.Price * action.DiscountPercent / 100, 2));
			var gift = action.GiftSku == null ? null : positions.FirstOrDefault(p => p.Sku == action.GiftSku);
			if (gift != null)
				gift.Discount = gift.Price;
			if (action.GiftSku != null && gift == null)
			{
				possible.Add(action);
				continue;
			}

			applied.Add(action);
			if (code != null)
				usedCodes.Add(code.Number);
		}

		var left = positions.Sum(p => p.Left);
		var maxPoints = user == null ? 0 : Math.Max(0, Math.Min(Math.Floor(user.Points), Math.Floor(left * _seed.Rules.MaxPointsPercent / 100)));
		var spend = Math.Min(Math.Floor(Math.Max(0, requested)), maxPoints);
		var rest = spend;
		foreach (var position in positions.Where(p => p.Left > 0).ToList())
		{
			var share = position == positions.Last(p => p.Left > 0) ? rest : Math.Min(rest, Math.Floor(spend * position.Left / left));
			position.Points = Math.Min(share, position.Left);
			rest -= position.Points;
		}

		var accrued = user == null ? 0 : Math.Floor(positions.Sum(p => p.Left) * _seed.Rules.AccrualPercent / 100);
		return new CalcResult(positions, applied, possible, usedCodes, maxPoints, spend - rest, accrued);
	}

	object DeletePurchase(string orderNum)
	{
		if (orderNum == null || !_purchases.Remove(orderNum, out var purchase))
			return Error(PurchaseNotFound, "Purchase not found");
		if (purchase.User != null)
		{
			purchase.User.Points += purchase.Spent - purchase.Accrued;
			purchase.User.History.RemoveAll(h => (string)h["order_num"] == orderNum);
		}

		_usedCodes.ExceptWith(purchase.Codes);
		return Ok();
	}

	static object Basket(Dictionary<string, (string Name, string Parent)> items, bool add, string name, string sku, string parent,
		Dictionary<string, (string, string)> parents, string kind)
	{
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(sku))
			return Error(BadRequest, "name and sku are required");
		if (add && items.ContainsKey(sku))
			return Error(AlreadyExists, $"{kind} with this sku already exists");
		if (!add && !items.ContainsKey(sku))
			return Error(NotFound, $"{kind} not found");
		if (parent != null && !parents.ContainsKey(parent))
			return Error(NotFound, "Parent category not found");
		items[sku] = (name, parent);
		return Ok(new { sku, name });
	}

	public IResult SendOtp(string phone)
	{
		if (phone.Length < 10 || phone.Length > 15)
			return Results.BadRequest("Некорректный номер телефона");
		var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
		_otp[phone] = (code, DateTime.UtcNow.AddMinutes(5));
		Sms.Add((phone, $"Код подтверждения: {code}"));
		return Results.Json(new { expires_in = 300 }, statusCode: StatusCodes.Status201Created);
	}

	public IResult VerifyOtp(string phone, string code)
	{
		if (!_otp.TryGetValue(phone, out var sent) || sent.Expires < DateTime.UtcNow)
			return Results.BadRequest("Код не запрашивался или истёк");
		if (sent.Code != code)
			return Results.BadRequest("Неверный код");
		_otp.Remove(phone);
		return Results.NoContent();
	}
}
