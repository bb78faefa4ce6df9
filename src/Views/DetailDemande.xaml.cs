/*
 * Popup whose XAML bindings resolve against whichever of two list view models is passed at
 * construction.
 */
using GeoCampus.ViewModels;
using CommunityToolkit.Maui.Views;

namespace GeoCampus.Views;

public partial class DetailDemande : Popup
{

    public DetailDemande(ListeDemandeViewModel vm)
    {
        InitializeComponent();

        BindingContext = vm; 
    }

    /// <summary>
    /// Same setup, for the other view model type.
    /// </summary>
    public DetailDemande(ListeDemanReViewModel vm)
    {
        InitializeComponent();

        BindingContext = vm;
    }
}
