/*
 * Builds the page from its XAML, then binds it to a freshly created MyAccountViewModel.
 */
using BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels;

namespace BrideZa.Views.Modals.AccountManagement;

public partial class MyAccount : ContentPage
{
    private readonly MyAccountViewModel _vm;

    public MyAccount()
	{
		InitializeComponent();
        // The same instance is bound and also held in a private field.
        BindingContext = _vm = new MyAccountViewModel();
    }
}
