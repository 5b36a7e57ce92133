/*
 * Applies the configured scan rule to scanned input, and reduces phone numbers to digits only.
 */
using Plugin.App.Models.Configs;
using System;
using System.Linq;

namespace Plugin.App.Extensions {
    public static class StringExtensions {
        /// <summary>
        /// Each Trim string is used as a set of characters. For example, a TrimCharStart of ";%"
        /// and a TrimCharEnd of "?" turn ";%123?" into "123". Blank input, or a config with no
        /// rule, comes back unchanged.
        /// </summary>
        public static string UseScanRule(this string source, SailPlayPluginConfig config) {
            if (string.IsNullOrWhiteSpace(source)) {
                return source;
            }

            if (config.ScanRule == null) {
                return source;
            }

            if (!string.IsNullOrWhiteSpace(config.ScanRule.TrimCharStart)) {
                source = source.TrimStart(config.ScanRule.TrimCharStart.ToCharArray());
            }

            if (!string.IsNullOrWhiteSpace(config.ScanRule.TrimCharEnd)) {
                source = source.TrimEnd(config.ScanRule.TrimCharEnd.ToCharArray());
            }

            return source;
        }

        public static string NormalizePhoneNumber(this string phoneNumber) {
            if (string.IsNullOrWhiteSpace(phoneNumber)) {
                return string.Empty;
            }

            // char.IsDigit keeps only decimal digits, so "+7 (900) 12" becomes "790012".
            return new string(phoneNumber.Where(c => char.IsDigit(c)).ToArray());
        }
    }
}
