/*
 * Page whose XAML-built UI binds to the view model passed to its constructor.
 */
using GeoCampus.Convertisseur;
using GeoCampus.ViewModels;
using GeoCampus.Handlers;

namespace GeoCampus.Views;

public partial class SolliciterInfra : ContentPage
{
    public SolliciterInfra(SolliciterInfraViewModel vm)
    {
        InitializeComponent();
        // Assigned after InitializeComponent, once the XAML-defined controls exist.
        BindingContext = vm;
    }
}
