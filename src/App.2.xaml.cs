using System.Diagnostics;
using GeoCampus.Services;

namespace GeoCampus
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // Initialiser la gestion globale des exceptions asynchrones
            SynchronizationContext.Current?.Post(_ =>
            {
                // The handler is registered only once the posted callback runs, and never if no
                // synchronization context is current when App is constructed.
                TaskScheduler.UnobservedTaskException += (sender, e) =>
                {
                    // Only the exception type name is logged; the message and stack trace are
                    // dropped.
                    Debug.WriteLine($"Exception non observée: {e.Exception.GetType().Name}");
                    e.SetObserved(); // Marquer l'exception comme gérée pour éviter les crashs
                };
            }, null);
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            Window window;

            // Any failure while building the shell, including its flyout views and static
            // resources, falls through to the error page.
            try
            {
                // Démarrer avec la page principale
                window = new Window(new AppShell());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur lors de la création de la fenêtre: {ex.Message}");

                // Fallback: afficher une page d'erreur simple
                var errorPage = new ContentPage
                {
                    Title = "Erreur",
                    Content = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                    {
                        new Label
                        {
                            Text = "Erreur de l'application",
                            FontSize = 20,
                            HorizontalOptions = LayoutOptions.Center
                        },
                        new Label
                        {
                            Text = ex.Message,
                            FontSize = 14,
                            HorizontalOptions = LayoutOptions.Center,
                            Margin = new Thickness(20)
                        },
                        new Button
                        {
                            Text = "Réessayer",
                            Command = new Command(() => System.Diagnostics.Process.GetCurrentProcess().Kill())
                        }
                    }
                    }
                };

                // Wrapping the page in a NavigationPage shows its title in a navigation bar.
                window = new Window(new NavigationPage(errorPage));
            }

            return window;
        }
    }
}
