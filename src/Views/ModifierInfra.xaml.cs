using GeoCampus.ViewModels;
using GeoCampus.Views.Popups;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

public partial class ModifierInfra : ContentPage
{
    /// <summary>
    /// Page sets no BindingContext; the XAML's vm:ModifierInfraViewModel bindings need it assigned
    /// elsewhere.
    /// </summary>
    public ModifierInfra()
    {
        InitializeComponent();
    }
}
