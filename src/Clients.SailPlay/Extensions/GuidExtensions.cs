using System;

namespace Clients.SailPlay.Extensions
{
	/// <summary>Расширения для номеров позиций корзины SailPlay.</summary>
	public static class GuidExtensions
	{
		/// <summary>
		/// Номер позиции из идентификатора: одинаков в любом процессе, неотрицателен и меньше 2^30, так что сумма двух номеров не переполняет int.
		/// </summary>
		public static int ToInt32(this Guid guid) => BitConverter.ToInt32(guid.ToByteArray(), 0) & 0x3FFFFFFF;
	}
}
