/*
 * Sets up the MAUI application and its first window. The constructor loads the XAML resources,
 * sends exceptions that no code caught to ExceptionsHandler, and maps short route strings to page
 * types for Shell navigation. It also attaches a handler for task exceptions that were never read,
 * once the UI synchronization context runs the posted callback. CreateWindow then wraps an
 * AppShell in the main window, and shows a plain error page instead if building the shell throws.
 */
using System.Diagnostics;
using GeoCampus.Handlers;
using GeoCampus.Views;

namespace GeoCampus
{
    public partial class App : Application
    {
        public App()
        {
            /* InitializeComponent generates class members from the corresponding xaml file.
             Please make sure the file name matches with class name and the class containing the InitializeComponent is marked as partial*/
            InitializeComponent();
            // This handler only records the exception. In .NET, raising this event does not stop
            // the process from ending after an unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                ExceptionsHandler.LogException((Exception)e.ExceptionObject);
            };

            // Shell navigation uses these strings rather than the class names, for example
            // "Connect" opens SeConnecter and "SupSupAdmin" opens ResetSupAdminPage. Each
            // navigation to a registered route builds a new instance of its page.
            Routing.RegisterRoute("PagePrincipale", typeof(PagePrincipale));
            Routing.RegisterRoute("APropos", typeof(APropos));
            Routing.RegisterRoute("Connect", typeof(SeConnecter));
            Routing.RegisterRoute("AdminE", typeof(DashboardAdminE));
            Routing.RegisterRoute("AdminU", typeof(DashboardAdminU));
            Routing.RegisterRoute("GestInfra", typeof(GestInfra));
            Routing.RegisterRoute("GestCompte", typeof(GestCompte));
            Routing.RegisterRoute("EnregistrerInfra", typeof(EnregistrerInfra));
            Routing.RegisterRoute("ModifierInfra", typeof(ModifierInfra));
            Routing.RegisterRoute("ListeInfra", typeof(ListeInfra));
            Routing.RegisterRoute("CreerCompte", typeof(CreerCompte));
            Routing.RegisterRoute("ModifCompte", typeof(ModifierCompte));
            Routing.RegisterRoute("SolliInfra", typeof(SolliciterInfra));
            Routing.RegisterRoute("ListeDeman", typeof(ListeDemande));
            Routing.RegisterRoute("ListeDemanRe", typeof(ListeDemanRecu));
            Routing.RegisterRoute("MenuDemanAdminE", typeof(MenuDemandesAdminE));
            Routing.RegisterRoute("GestDeman", typeof(GestDeman));
            Routing.RegisterRoute("MenuEnvoieDeman", typeof(MenuEnvoieDemande));
            Routing.RegisterRoute("ListeTrait", typeof(ListeTraitements));
            Routing.RegisterRoute("ListeTraitAdminE", typeof(ListeTraitementsAdminE));
            Routing.RegisterRoute("MenuTraitDeman", typeof(MenuTraitementDemande));
            Routing.RegisterRoute("MenuTraitDemanAdminE", typeof(MenuTraitementDemandeAdminE));
            Routing.RegisterRoute("SupAdmin", typeof(SupAdminPage));
            Routing.RegisterRoute("SupSupAdmin", typeof(ResetSupAdminPage));

            // Initialiser la gestion globale des exceptions asynchrones
            SynchronizationContext.Current?.Post(_ =>
            {
                // The subscription runs inside the posted callback, so it is attached only when a
                // synchronization context exists at construction time and after that context
                // processes the post. If Current is null, this handler is never added.
                TaskScheduler.UnobservedTaskException += (sender, e) =>
                {
                    // Only the exception's type name is written, not its message or stack trace.
                    Debug.WriteLine($"Exception non observée: {e.Exception.GetType().Name}");
                    // Marking the exception as observed keeps the runtime from escalating a
                    // faulted task whose exception nobody read.
                    e.SetObserved(); // Marquer l'exception comme gérée pour éviter les crashs
                };
            }, null);
        }

        /// <summary>
        /// MAUI calls this to get the window for the app. The window returned here holds either the
        /// normal shell or the fallback page.
        /// </summary>
        protected override Window CreateWindow(IActivationState? activationState)
        {
            Window window;

            // Building AppShell also builds its XAML content, so any failure there is caught
            // below.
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

                // Wrapping the error page in a NavigationPage gives it a navigation bar where its
                // "Erreur" title can appear.
                window = new Window(new NavigationPage(errorPage));
            }

            return window;
        }
    }
}
