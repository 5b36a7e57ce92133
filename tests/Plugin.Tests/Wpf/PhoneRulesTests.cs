/*
 * Pins down the behaviour of PhoneValidator and PhoneHelper.GetCountryIso2String for the numbers
 * that guest login and registration rely on.
 */
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.Validators;
using Xunit;

namespace Plugin.Tests.Wpf
{
	/// <summary>Правила номера телефона, на которые опираются вход гостя и регистрация.</summary>
	public class PhoneRulesTests
	{
		[Fact]
		public void PhoneValidatorAcceptsFullNumbersOnly()
		{
			var validator = new PhoneValidator();

			// Both formatted and unformatted full numbers pass.
			Assert.True(validator.Validate("+7 (999) 123-45-67").IsValid);
			Assert.True(validator.Validate("89991234567").IsValid);
			// A bare prefix, a ten-digit number and null are all rejected, and null is rejected
			// without throwing.
			Assert.False(validator.Validate("+7").IsValid);
			Assert.False(validator.Validate("1234567890").IsValid);
			Assert.False(validator.Validate((string) null).IsValid);
		}

		[Fact]
		public void CountryIsRecognisedByNumberForSmsCode()
		{
			// The +7 701 and 8 999 prefixes lead to different countries. A five-digit number
			// matches none and gives null.
			Assert.Equal("KZ", PhoneHelper.GetCountryIso2String("+7 701 123 45 67"));
			Assert.Equal("RU", PhoneHelper.GetCountryIso2String("89991234567"));
			Assert.Null(PhoneHelper.GetCountryIso2String("12345"));
		}
	}
}
