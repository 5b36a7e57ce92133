/*
 * Validates a card number string by its length: the parameterless constructor requires exactly 10
 * characters, the other a range whose bounds default to 0 and 10.
 */
using FluentValidation;
using FluentValidation.Results;

namespace Plugin.App.Wpf.Validators
{
    /// <summary>
    /// Валидатор для ввода номера карты
    /// </summary>
    public class CardNumberRangeValidator : AbstractValidator<string>
    {
        /// <summary>
        /// Конструктор валидатора
        /// </summary>
        public CardNumberRangeValidator()
        {
            RuleFor(item => item)
                .NotEmpty()
                .NotNull()
                .Length(10);
        }

        /// <summary>
        /// Конструктор валидатора
        /// </summary>
        /// <param name="minLength"></param>
        /// <param name="maxLength"></param>
        public CardNumberRangeValidator(int? minLength, int? maxLength)
        {
            // Example: minLength null and maxLength 16 allow 1 to 16 characters, because NotEmpty
            // already rejects an empty string.
            RuleFor(item => item)
                .NotEmpty()
                .NotNull()
                .MinimumLength(minLength ?? 0)
                .MaximumLength(maxLength ?? 10);
        }

        /// <inheritdoc />
        public new ValidationResult Validate(string instance)
        {
            // Null turns into an empty string so it fails the NotEmpty rule. This method hides the
            // base one, so it runs only when called through this type.
            instance = instance ?? string.Empty;

            return base.Validate(instance);
        }
    }
}
