/*
 * Code-behind for a WPF user control that shows a view model's position list and status text and
 * wires its apply and cancel buttons. The view model is held in a dependency property and exposed
 * both typed and through the non-generic IViewFor interface. All bindings are created when the
 * control is activated and disposed together when it deactivates.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views {
    public partial class AddedProductToOrderView : UserControl, IViewFor<AddedProductToOrderViewModel> {
        public AddedProductToOrderView() {
            // Must run before the activation bindings are used, since it creates the named
            // controls Positions, StatusPanel, ApplyButton and CancelButton that they reference.
            InitializeComponent();

            //Биндинг свойств ViewModel и View.
            this.WhenActivated(
                d => {
                     //Биндинг ViewModel к DataContext.
                     this.WhenAnyValue(v => v.ViewModel).BindTo(this, v => v.DataContext).DisposeWith(d);
                    // Обновление коллекций позиций
                    this.OneWayBind(
                            ViewModel, vm => vm.PositionList, v => v.Positions.ItemsSource)
                        .DisposeWith(d);

                    // Обновление текста статуса
                    this.OneWayBind(
                            ViewModel, vm => vm.StatusText, v => v.StatusPanel.Text)
                        .DisposeWith(d);

                    // Биндинг кнопки применения
                    this.BindCommand(
                            ViewModel, vm => vm.ApplyCommand, v => v.ApplyButton)
                        .DisposeWith(d);
                    
                    // Биндинг кнопки отмены
                    this.BindCommand(
                            ViewModel, vm => vm.CancelCommand, v => v.CancelButton)
                        .DisposeWith(d);
                }
            );
        }

        /// <summary>
        /// Registered without metadata, so the value is null until a view model is assigned.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(AddedProductToOrderViewModel), typeof(AddedProductToOrderView));

        /// <inheritdoc />
        public AddedProductToOrderViewModel ViewModel {
            get => (AddedProductToOrderViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <inheritdoc />
        object IViewFor.ViewModel {
            get => ViewModel;
            // A value of any other type throws InvalidCastException, while null passes through as
            // null.
            set => ViewModel = (AddedProductToOrderViewModel) value;
        }
    }
}
