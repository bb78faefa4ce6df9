using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

public partial class GestDeman : ContentPage
{
    public GestDeman(GestDemanViewModel vm)
    {
        InitializeComponent();
        // Après InitializeComponent : le Loaded lance la commande de chargement de ce view model.
        BindingContext = vm;
    }
}
