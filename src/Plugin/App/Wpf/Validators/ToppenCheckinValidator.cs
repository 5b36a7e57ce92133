using FluentValidation;
using FluentValidation.Results;

namespace Plugin.App.Wpf.Validators
{
    /// <summary>
    /// Валидатор для Checkin'a в Toppen
    /// </summary>
    public class ToppenCheckinValidator : AbstractValidator<string>
    {
        /// <summary>
        /// Конструктор валидатора
        /// </summary>
        public ToppenCheckinValidator()
        {
            RuleFor(item => item)
                .NotEmpty()
                .NotNull()
                .Must(BeAValidToppenCheckinJson);
        }
        /// <summary>
        /// Уберём переводы строк перед валидацией
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public new ValidationResult Validate(string instance)
        {
            instance = instance ?? string.Empty;
            // Only \n is removed, so a value ending in \r\n still carries the \r.
            instance = instance.Replace("\n", "");
            return base.Validate(instance);
        }

        private bool BeAValidToppenCheckinJson(string json)
        {
            // Only the "edqr:" prefix is checked, case-sensitively, and the rest is not parsed.
            return json.StartsWith("edqr:");
        }
    }
}
