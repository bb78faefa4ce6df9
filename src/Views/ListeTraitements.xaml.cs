using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

public partial class ListeTraitements : ContentPage
{
    public ListeTraitements(ListeTraitementsViewModel vm)
    {
        InitializeComponent();
        // Après InitializeComponent : le Loaded lance la commande de chargement de ce view model.
        BindingContext = vm;
    }
}
