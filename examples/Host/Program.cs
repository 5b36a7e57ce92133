namespace Host
{
	/// <summary>
	/// Пример хоста: выполняет роль iiko Front для плагина.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args) => 0;
	}
}
