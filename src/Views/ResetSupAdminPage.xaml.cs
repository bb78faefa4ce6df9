/*
 * Builds the page's XAML controls, then binds them to the view model passed to the constructor.
 */
using GeoCampus.ViewModels;

namespace GeoCampus.Views;
public partial class ResetSupAdminPage : ContentPage
{
	public ResetSupAdminPage(CreerCompteModifCompteViewModel vm)
	{
		InitializeComponent();
        this.BindingContext = vm;
    }
}
