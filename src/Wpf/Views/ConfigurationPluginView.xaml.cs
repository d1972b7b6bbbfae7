/*
 * Code-behind for a WPF view that edits an address and offers continue and cancel buttons, with
 * its view model stored in a dependency property. Bindings are set up on activation and disposed
 * together on deactivation.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views {
    /// <summary>
    /// Логика взаимодействия для ConfigurationPluginView.xaml
    /// </summary>
    public partial class ConfigurationPluginView : IViewFor<ConfigurationPluginViewModel> {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(ConfigurationPluginViewModel), typeof(ConfigurationPluginView));

        public ConfigurationPluginView() {
            InitializeComponent();

            this.WhenActivated(d => {
                this.WhenAnyValue(v => v.ViewModel).BindTo(this, v => v.DataContext).DisposeWith(d);
                
                // Two-way binding: typing in AddressInput updates the view model's Address, and
                // changes to Address refresh the text box.
                this.Bind(ViewModel, vm => vm.Address, v => v.AddressInput.Text)
                    .DisposeWith(d);
                // The continue button runs the view model's ApplyCommand.
                this.BindCommand(ViewModel, vm => vm.ApplyCommand, v => v.ContinueButton)
                    .DisposeWith(d);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.CancelButton)
                    .DisposeWith(d);
            });
        }
        /// <inheritdoc />
        object IViewFor.ViewModel {
            get => ViewModel;
            // A value of any other type throws InvalidCastException.
            set => ViewModel = (ConfigurationPluginViewModel) value;
        }

        public ConfigurationPluginViewModel ViewModel {
            get => (ConfigurationPluginViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
