/*
 * Code-behind for a WPF view whose only binding links CloseButton to the view model's
 * CloseCommand, created on activation and disposed on deactivation. Unlike the other views here,
 * this code does not copy ViewModel into DataContext.
 */
using System.Reactive.Disposables;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views {
    /// <summary>
    /// Логика взаимодействия для ScanHandlingView.xaml
    /// </summary>
    public partial class ScanHandlingView : IViewFor<ScanHandlingViewModel> {
       
        public ScanHandlingView() {
            InitializeComponent(); 
            this.WhenActivated(
                disp => {
                    // CommandBinding CloseCommand with CloseButton click
                    this.BindCommand(
                            ViewModel,
                            x => x.CloseCommand,
                            x => x.CloseButton)
                        .DisposeWith(disp);
                });
        }

        /// <summary>
        /// Backing store for ViewModel, which is null until assigned.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(ScanHandlingViewModel), typeof(ScanHandlingView));

        /// <inheritdoc />
        public ScanHandlingViewModel ViewModel {
            get => (ScanHandlingViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <inheritdoc />
        object IViewFor.ViewModel {
            get => ViewModel;
            // Non-generic setter used through IViewFor; a value of another type throws
            // InvalidCastException.
            set => ViewModel = (ScanHandlingViewModel) value;
        }
    }
}
