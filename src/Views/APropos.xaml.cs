namespace GeoCampus.Views;

public partial class APropos : ContentPage
{
    public APropos()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void lets the synchronous back handler start navigation without awaiting it.
    /// </summary>
    async void UnlockHamburgerMenu()
    {
        await Shell.Current.GoToAsync("..", true);
        // Runs only after the pop completes, so the flyout stays locked while this page shows.
        Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
    }

    protected override bool OnBackButtonPressed()
    {
        // Si plus d'une page dans la pile de navigation du shell
        if (Shell.Current.Navigation.NavigationStack.Count > 1)
        {
            // Revient à la page précédente sans quitter
            UnlockHamburgerMenu();
                    
            return true; // Bloque le comportement normal
        }
    
        return base.OnBackButtonPressed(); // Comportement par défaut
    }
}
