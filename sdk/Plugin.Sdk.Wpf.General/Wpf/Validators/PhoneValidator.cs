using FluentValidation;
using FluentValidation.Results;
using Plugin.Sdk.Wpf.Helpers;

namespace Plugin.Sdk.Wpf.Validators
{
	/// <summary>Проверка номера телефона гостя по правилам <see cref="PhoneHelper.IsValid"/>.</summary>
	public class PhoneValidator : AbstractValidator<string>
	{
		/// <summary>Создаёт проверку.</summary>
		public PhoneValidator()
		{
			RuleFor(phone => phone)
				.Must(PhoneHelper.IsValid)
				.WithMessage("Некорректный номер телефона.");
		}

		/// <summary>Пустой номер (null) — не ошибка вызова, а неверный номер.</summary>
		protected override bool PreValidate(ValidationContext<string> context, ValidationResult result)
		{
			if (context.InstanceToValidate != null)
				return true;

			result.Errors.Add(new ValidationFailure(string.Empty, "Номер телефона не указан."));
			return false;
		}
	}
}
