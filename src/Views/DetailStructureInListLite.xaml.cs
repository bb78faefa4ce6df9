/*
 * Shows a popup whose XAML bindings read from the main page's view model, which the caller
 * supplies.
 */
using GeoCampus.ViewModels;
using CommunityToolkit.Maui.Views;

namespace GeoCampus.Views;

public partial class DetailStructureInListLite : Popup
{
	public DetailStructureInListLite(PagePrincipalViewModel vm)
	{
		InitializeComponent();

        BindingContext = vm;
	}
}
