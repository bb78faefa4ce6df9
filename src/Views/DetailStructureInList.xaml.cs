/*
 * A CommunityToolkit popup whose XAML bindings read from the view model the caller passes in.
 */
using GeoCampus.ViewModels;
using CommunityToolkit.Maui.Views;

namespace GeoCampus.Views;

public partial class DetailStructureInList : Popup
{
    public DetailStructureInList(ListeInfraViewModel vm)
    {
        InitializeComponent();

        BindingContext = vm;
    }
}
