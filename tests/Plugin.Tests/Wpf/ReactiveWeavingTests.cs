using System.Collections.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Xunit;

namespace Plugin.Tests.Wpf
{
	/// <summary>Проверка ткача [Reactive]: на нём держатся все модели представлений.</summary>
	public class ReactiveWeavingTests
	{
		private sealed class Sample : ReactiveObject
		{
			[Reactive] public string Phone { get; set; }
		}

		[Fact]
		public void ReactivePropertySetterRaisesChangeOnlyWhenValueDiffers()
		{
			var sample = new Sample();
			var changed = new List<string>();
			sample.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

			sample.Phone = "+7";
			sample.Phone = "+7";

			Assert.Equal("+7", sample.Phone);
			Assert.Equal(new[] { "Phone" }, changed);
		}
	}
}
