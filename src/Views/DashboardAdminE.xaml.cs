/*
 * Content page that intercepts the hardware back button while other pages sit beneath it, asking
 * for logout confirmation before navigating back one level through Shell.
 */
using System;

namespace GeoCampus.Views;

public partial class DashboardAdminE : ContentPage
{
	public DashboardAdminE()
	{
		InitializeComponent();
	}

    private async void Deco()
    {
        bool deco = await Shell.Current.DisplayAlert("Deconnexion ?", "Voulez-vous vraiment vous déconnectez ?", "OUI", "NON");
        if (deco)
        {

            // Relative route ".." pops back one page, animated.
            await Shell.Current.GoToAsync("..", true);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // With only this page on the stack, default back handling applies instead.
        if (Shell.Current.Navigation.NavigationStack.Count > 1)
        {
            Deco();
            return true; // ⛔ bloque le retour Android
        }

        return base.OnBackButtonPressed();
    }

}
