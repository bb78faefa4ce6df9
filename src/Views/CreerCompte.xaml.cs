/*
 * Page code-behind that loads its XAML layout and binds it to the view model passed in.
 */
using CommunityToolkit.Maui.Views;
using GeoCampus.Services;
using GeoCampus.ViewModels;

namespace GeoCampus.Views;

public partial class CreerCompte : ContentPage
{
    public CreerCompte(CreerCompteModifCompteViewModel vm)
    {
        InitializeComponent();
        // XAML bindings on this page without their own source resolve against vm.
        BindingContext = vm;
    }
}
