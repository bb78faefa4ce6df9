/*
 * Admin dashboard page that, when other pages sit beneath it, turns the back button into a logout
 * confirmation.
 */
using GeoCampus.ViewModels;
namespace GeoCampus.Views;

public partial class DashboardAdminU : ContentPage
{

	public DashboardAdminU()
	{
		InitializeComponent();
	}

    async void Deco()
    {
        var confirm = await Shell.Current.DisplayAlert("Deconnexion ?", "Voulez-vous vraiment vous déconnectez ?", "OUI", "NON");
        if (confirm)
        {
            // ".." pops one level in the Shell route stack, back to the previous page.
            await Shell.Current.GoToAsync("..");
        }
    }


    protected override bool OnBackButtonPressed()
    {
        if (Shell.Current.Navigation.NavigationStack.Count > 1)
        {
            Deco();
            // Returning true stops the default back action, so leaving happens only through Deco
            // after "OUI".
            return true;
        }
        return base.OnBackButtonPressed();
    }
}
