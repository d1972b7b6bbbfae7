/*
 * Code-behind for a WPF view with a scan button and a cancel button bound to the view model's
 * ScanCheckInCommand and CancelCommand. The view model lives in a dependency property, and both
 * command bindings exist only while the view is activated.
 */
using System.Reactive.Disposables;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views {
    /// <summary>
    /// Логика взаимодействия для ScanRequestHandlingView.xaml
    /// </summary>
    public partial class ScanRequestHandlingView : IViewFor<ScanRequestHandlingViewModel> {
       
        public ScanRequestHandlingView() {
            // Creates ScanButton and CancelButton, which the bindings below reference, so it must
            // come first.
            InitializeComponent();
            this.WhenActivated(
                disp => {
                    // The scan button triggers ScanCheckInCommand, and the command's CanExecute
                    // state decides whether the button is enabled.
                    this.BindCommand(
                            ViewModel,
                            x => x.ScanCheckInCommand,
                            x => x.ScanButton)
                        .DisposeWith(disp);
                    this.BindCommand(
                            ViewModel,
                            x => x.CancelCommand,
                            x => x.CancelButton)
                        .DisposeWith(disp);
                });
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(ScanRequestHandlingViewModel), typeof(ScanRequestHandlingView));

        /// <inheritdoc />
        public ScanRequestHandlingViewModel ViewModel {
            get => (ScanRequestHandlingViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <inheritdoc />
        object IViewFor.ViewModel {
            get => ViewModel;
            set => ViewModel = (ScanRequestHandlingViewModel) value;
        }
    }
}
