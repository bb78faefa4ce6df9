/*
 * Page whose XAML bindings take their data from the account view model it is given.
 */
using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

public partial class ModifierCompte : ContentPage
{
	public ModifierCompte(CreerCompteModifCompteViewModel vm)
	{
		InitializeComponent();

		BindingContext = vm;
	}

}
