/*
 * Popup that shows treatment details for either of two list view models; each constructor builds
 * the XAML layout, then binds it to the view model it is given.
 */
using CommunityToolkit.Maui.Views;
using GeoCampus.ViewModels;

namespace GeoCampus.Views;

public partial class DetailTraitement : Popup
{
	public DetailTraitement(ListeTraitementsViewModel vm)
	{
        InitializeComponent();
		BindingContext = vm;
    }

    public DetailTraitement(ListeTraitementsAdminEViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
