using FluentValidation;
using FluentValidation.Results;

namespace Plugin.App.Wpf.Validators
{
    /// <summary>
    /// Валидатор для ввода диапазона количества символов номера карты
    /// </summary>
    public class RangeCountCharValidator : AbstractValidator<string>
    {
        /// <summary>
        /// Конструктор валидатора 
        /// </summary>
        /// <param name="regEx"></param>
        public RangeCountCharValidator(string regEx)
        {
            RuleFor(item => item)
                .NotEmpty()
                .NotNull()
                .Matches(regEx);
        }

        /// <inheritdoc />
        public new ValidationResult Validate(string instance)
        {
            instance = instance ?? string.Empty;

            return base.Validate(instance);
        }
    }
}
