/*
 * Checks the helpers that build, shorten and pad order numbers for SailPlay on orders created by a
 * fresh host stand.
 */
using System;
using Plugin.App.Helpers;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Tests.Orders
{
	public class OrderNumberTests
	{
		[Fact]
		public void OrderNumForSailPlayJoinsNumberAndId()
		{
			var order = new FrontHost().CreateOrder();

			// A new order has number 1, so the expected value is "1 / " followed by the order id.
			Assert.Equal($"1 / {order.Id}", order.Id.GetOrderNum(order.Number));
		}

		[Fact]
		public void OrderNumRequiresOrderId()
			=> Assert.Throws<ArgumentNullException>(() => Guid.Empty.GetOrderNum(1));

		[Fact]
		public void PrettyOrderNumKeepsOnlyTheNumber()
		{
			var order = new FrontHost().CreateOrder();

			Assert.Equal("№1", OrderNumSailPlayHelper.PrettifyOrderNum(order.Id.GetOrderNum(order.Number), null));
		}

		/// <summary>
		/// Only the last four digits are kept and shorter numbers are left-padded with zeros: "12"
		/// becomes "0012" and "123456" becomes "3456".
		/// </summary>
		[Theory]
		[InlineData("12", "0012")]
		[InlineData("123456", "3456")]
		public void SailPlayNumberIsLastFourDigitsPadded(string number, string expected)
			=> Assert.Equal(expected, OrderNumSailPlayHelper.GetSailPlayNumber(number));
	}
}
