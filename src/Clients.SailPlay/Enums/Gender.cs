namespace Clients.SailPlay.Enums
{
	/// <summary>Пол гостя в SailPlay (поле "sex": 1 мужской, 2 женский).</summary>
	public enum Gender
	{
		/// <summary>Мужской.</summary>
		Male = 1,
		/// <summary>Женский.</summary>
		Female = 2
	}
}
