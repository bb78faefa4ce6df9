/*
 * Shows a page whose XAML bindings resolve against the view model passed to its constructor.
 */
using GeoCampus.ViewModels;

namespace GeoCampus.Views;

public partial class MenuTraitementDemandeAdminE : ContentPage
{
    public MenuTraitementDemandeAdminE(ListeDemanReViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent, so the elements loaded from XAML exist.
        BindingContext = vm;
    }
}
