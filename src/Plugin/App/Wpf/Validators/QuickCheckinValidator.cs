/*
 * Accepts input only when, after line feeds are removed, it is non-empty and starts with the
 * prefix "s_p:".
 */
using FluentValidation;
using FluentValidation.Results;

namespace Plugin.App.Wpf.Validators
{
    /// <summary>
    /// Валидатор для QuickCheckin
    /// </summary>
    public class QuickCheckinValidator : AbstractValidator<string>
    {
        /// <summary>
        /// Конструктор валидатора
        /// </summary>
        public QuickCheckinValidator()
        {
            RuleFor(item => item)
                .NotEmpty()
                .NotNull()
                .Must(BeAValidQuickCheckinJson);
        }

        /// <inheritdoc />
        public new ValidationResult Validate(string instance)
        {
            instance = instance ?? string.Empty;
            // Only line feeds are removed: "s_p:\nabc" becomes "s_p:abc" and passes, while
            // carriage returns stay in the text.
            instance = instance.Replace("\n", "");
            return base.Validate(instance);
        }

        private bool BeAValidQuickCheckinJson(string json)
        {
            // Only the prefix is checked; the rest of the text is not parsed.
            return json.StartsWith("s_p:");
        }
    }
}
