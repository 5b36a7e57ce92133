/*
 * A WPF view that links its input controls to a view model for the whole time the view is active.
 * On activation it binds text boxes and check boxes both ways to view-model properties and drives
 * two radio buttons from one boolean. It also attaches three commands to buttons and hides the
 * whole view while either of two commands runs. After the activation block is registered, the
 * constructor applies a theme from a service found through the Splat locator. The view model lives
 * in a dependency property and is exposed both typed and untyped through IViewFor.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Converters;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
	/// <summary>
	/// SailPlayConfiguratorView.xaml
	/// </summary>
	public partial class SailPlayConfiguratorView : IViewFor<SailPlayConfiguratorViewModel>
	{
		/// <summary>
		/// ViewModel
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
			nameof(ViewModel), typeof(SailPlayConfiguratorViewModel), typeof(SailPlayConfiguratorView));
		
		public SailPlayConfiguratorView()
		{
			InitializeComponent();

			// Each binding is added to the activation disposable, so it is released when the view
			// deactivates and made again on the next activation.
			this.WhenActivated(disposable =>
			{
				this
					.Bind(
						this.ViewModel,
						model => model.Server,
						view => view.ServerInput.Text)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.PinCode,
						view => view.PincodeInput.Text)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.StoreDepartmentId,
						view => view.StoreDepartmentIdInput.Text)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.StoreDepartmentKey,
						view => view.StoreDepartmentKeyInput.Text)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.IsBonusesUse,
						view => view.IsBonusesUseCheckBox.IsChecked)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.PrintAdditionalInformation,
						view => view.PrintAdditionalInformationCheckBox.IsChecked)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.AutoShowLoyalty,
						view => view.AutoShowLoyaltyCheckBox.IsChecked)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.SendNomenclatureById,
						view => view.SendNomenclatureByIdCheckBox.IsChecked)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.RegistrationEnabled,
						view => view.RegistrationEnabledCheckBox.IsChecked)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.SkipActionChoice,
						view => view.SkipActionChoiceCheckBox.IsChecked)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						model => model.SelfCheckInEnabled,
						view => view.SelfCheckInEnabledCheckBox.IsChecked)
					.DisposeWith(disposable);

				// Model-to-view passes DarkMode through unchanged. View-to-model turns an
				// indeterminate (null) IsChecked into true. For example, DarkMode false leaves
				// DarkRadio unchecked.
				this
					.Bind(
						this.ViewModel,
						model => model.DarkMode,
						view => view.DarkRadio.IsChecked,
						x => x,
						x => x ?? true)
					.DisposeWith(disposable);

				// Both directions invert, so LightRadio always shows the opposite of DarkRadio.
				// For example, checking LightRadio gives !(true), so DarkMode becomes false. A
				// null here maps to false, unlike DarkRadio, where null maps to true.
				this
					.Bind(
						this.ViewModel,
						model => model.DarkMode,
						view => view.LightRadio.IsChecked,
						x => !x,
						x => !(x ?? true))
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						vm => vm.IsAcceptManualCheckIn,
						v => v.IsAcceptManualCheckIn.IsChecked)
					.DisposeWith(disposable);

				this.Bind(
					this.ViewModel,
					vm => vm.PluginDisabled,
					v => v.PluginDisabledCheckBox.IsChecked).DisposeWith(disposable);

				this
					.BindCommand(
						this.ViewModel,
						x => x.SaveConfigCommand,
						x => x.ContinueButton)
					.DisposeWith(disposable);

				// The view's own Visibility follows IsExecuting through TrueToHiddenConverter
				// while the save command runs. The null argument means no conversion hint is
				// passed.
				this
					.WhenAnyObservable(x => x.ViewModel.SaveConfigCommand.IsExecuting)
					.BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						vm => vm.RangeCountCharCardNumber,
						v => v.RangeCountCharCardNumber.Text)
					.DisposeWith(disposable);

				this
					.Bind(
						this.ViewModel,
						vm => vm.TagsList,
						v => v.TagList.Text)
					.DisposeWith(disposable);

				this
					.BindCommand(
						this.ViewModel,
						x => x.CloseCommand,
						x => x.CloseButton)
					.DisposeWith(disposable);

				this
					.BindCommand(
						this.ViewModel,
						vm => vm.OpenOrderHandlingSettingsCommand,
						v => v.OrderHandlingRulesButton)
					.DisposeWith(disposable);

				// Uses the same hiding rule as the save command. Either command running affects
				// the same Visibility property.
				this
					.WhenAnyObservable(x => x.ViewModel.OpenOrderHandlingSettingsCommand.IsExecuting)
					.BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter())
					.DisposeWith(disposable);
			});

			// This runs once per construction, after InitializeComponent has loaded Resources. If
			// the locator or the service is missing, the null checks skip theming without an
			// error.
			var resourceService = Splat.Locator.Current?.GetService<Plugin.Sdk.Wpf.Services.ResourceService>();
			resourceService?.SetTheme(Resources);
		}

		/// <inheritdoc />
		public SailPlayConfiguratorViewModel ViewModel
		{
			// A dependency property lets the view model be set through WPF binding as well as in
			// code.
			get => (SailPlayConfiguratorViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <inheritdoc />
		object IViewFor.ViewModel
		{
			get => ViewModel;
			// Any non-null value of another type throws InvalidCastException here, while null is
			// accepted.
			set => ViewModel = (SailPlayConfiguratorViewModel)value;
		}
	}
}
