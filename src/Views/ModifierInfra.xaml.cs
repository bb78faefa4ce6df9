/*
 * Page that builds its XAML layout, then binds it to the view model passed to the constructor.
 */
using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

public partial class ModifierInfra : ContentPage
{
    public ModifierInfra(ModifierInfraViewModel vm)
    {
        InitializeComponent();
        // Bindings declared in the XAML resolve against this view model.
        BindingContext = vm;
    }
}
