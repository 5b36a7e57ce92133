namespace Installer
{
	/// <summary>
	/// Точка входа задачи упаковки: передаёт аргументы конвейера сборки в InstallerTask
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Упаковать плагин в установщик
		/// </summary>
		public static void Main(string[] args) => PipelineTask.InstallerTask.Execute(args);
	}
}
