/*
 * Page whose constructor receives the injected view model and binds the XAML to it.
 */
using GeoCampus.ViewModels;

namespace GeoCampus.Views;

public partial class MenuTraitementDemande : ContentPage
{
	public MenuTraitementDemande(GestDemanViewModel vm)
	{
		InitializeComponent();

		// Bindings declared in the XAML resolve against this view model.
		BindingContext = vm;
	}
}
