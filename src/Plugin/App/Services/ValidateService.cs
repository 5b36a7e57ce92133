/*
 * Answers yes/no validation questions for scanned check-in codes, phone numbers and card numbers.
 * Each method creates a new validator and returns only its IsValid flag, discarding any error
 * details. The allowed card-number lengths are not fixed: Card reads them from the remote plugin
 * configuration on every call.
 */
using System.Globalization;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Validators;

namespace Plugin.App.Services
{
    public sealed class ValidateService : IValidateService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        public ValidateService(
            RemoteConfigurationService<SailPlayPluginConfig>         configurationService      
        )
        {
            _configurationService       = configurationService;
        }
        
        public bool ToppenCheckin( string scannedCode )
        {
            ToppenCheckinValidator validator = new();
            return validator.Validate(scannedCode).IsValid;
        }

        public bool QuickCheckin( string scannedCode )
        {
            QuickCheckinValidator validator = new();
            return validator.Validate(scannedCode).IsValid;
        }

        public bool Phone( string phoneNumber )
        {
            PhoneValidator validator = new();
            return validator.Validate(phoneNumber).IsValid;
        }

        public bool Card( string cardNumber )
        {
            // The setting holds either one length such as "10" or a range "min-max"; for example
            // "8-12" splits into min 8 and max 12.
            string range = _configurationService.Get().RangeCountCharCardNumber;

            if (string.IsNullOrEmpty(range))
            {
                range = "10"; //На случай, если настройка не установлена, будем проверять на кол-во в номере равное 10
            }

            var possibleRangeCountChar = range?.Split('-');

            int minCountChars = possibleRangeCountChar[0].ToInt(CultureInfo.CurrentCulture);
            int maxCountChars;

            if (possibleRangeCountChar != null)
            {
                // With no dash the single value serves as both bounds, so "10" accepts only
                // numbers of exactly 10 characters.
                maxCountChars = possibleRangeCountChar is {Length: > 1} ? possibleRangeCountChar[1].ToInt(CultureInfo.CurrentCulture) : possibleRangeCountChar[0].ToInt(CultureInfo.CurrentCulture);

                return new CardNumberRangeValidator(minCountChars, maxCountChars).Validate(cardNumber).IsValid;
            }

            return false;
        }
    }
}
