/*
 * Displays a page whose XAML bindings resolve against the injected view model.
 */
using GeoCampus.ViewModels;

namespace GeoCampus.Views;

public partial class MenuEnvoieDemande : ContentPage
{
	public MenuEnvoieDemande(SolliciterInfraViewModel vm)
	{
		InitializeComponent();
        BindingContext = vm;
    }
}
