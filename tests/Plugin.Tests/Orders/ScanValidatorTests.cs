/*
 * Table-driven checks of the scan, card number and pattern validators used by the WPF screens.
 */
using Plugin.App.Wpf.Validators;
using Xunit;

namespace Plugin.Tests.Orders
{
	public class ScanValidatorTests
	{
		[Theory]
		[InlineData("s_p:{\"phone\":\"79001234567\"}", true)]
		[InlineData("s_p:\n{}", true)]
		[InlineData("edqr:abc", false)]
		[InlineData(null, false)]
		public void QuickCheckinNeedsPrefix(string scan, bool valid)
			=> Assert.Equal(valid, new QuickCheckinValidator().Validate(scan).IsValid);

		[Theory]
		[InlineData("edqr:abc", true)]
		[InlineData("s_p:{}", false)]
		public void ToppenCheckinNeedsPrefix(string scan, bool valid)
			=> Assert.Equal(valid, new ToppenCheckinValidator().Validate(scan).IsValid);

		/// <summary>
		/// With no arguments ten characters pass, while nine characters and null fail.
		/// </summary>
		[Theory]
		[InlineData("1234567890", true)]
		[InlineData("123456789", false)]
		[InlineData(null, false)]
		public void CardNumberHasTenCharsByDefault(string card, bool valid)
			=> Assert.Equal(valid, new CardNumberRangeValidator().Validate(card).IsValid);

		/// <summary>
		/// With bounds 6 and 6 only six characters pass, so five and seven fail.
		/// </summary>
		[Theory]
		[InlineData("123456", true)]
		[InlineData("12345", false)]
		[InlineData("1234567", false)]
		public void CardNumberFitsConfiguredRange(string card, bool valid)
			=> Assert.Equal(valid, new CardNumberRangeValidator(6, 6).Validate(card).IsValid);

		/// <summary>
		/// The validator takes a regular expression, and "abc" fails the five-character
		/// uppercase-and-digit pattern.
		/// </summary>
		[Theory]
		[InlineData("ABC12", true)]
		[InlineData("abc", false)]
		public void CodeMatchesPattern(string code, bool valid)
			=> Assert.Equal(valid, new RangeCountCharValidator("^[A-Z0-9]{5}$").Validate(code).IsValid);
	}
}
