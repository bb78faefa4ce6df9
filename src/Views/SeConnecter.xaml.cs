/*
 * Login page bound to an injected view model; when pages are stacked, the back button pops back
 * through Shell and then restores the flyout menu.
 */
using CommunityToolkit.Maui.Behaviors;
using GeoCampus.Services;
using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

public partial class SeConnecter : ContentPage
{
    public SeConnecter(SeConnecterViewModel vm)
	{
		InitializeComponent();
        BindingContext = vm;
	}
    private async void UnlockHamburgerMenu()
    {
        await Shell.Current.GoToAsync("..", true);
        Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
    }
    protected override bool OnBackButtonPressed()
    {
        if (Shell.Current.Navigation.NavigationStack.Count > 1)
        {
            // Runs without being awaited, so true is returned before the navigation finishes.
            UnlockHamburgerMenu();
            return true;
        }
        return base.OnBackButtonPressed();
    }
}
