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
            // Hooked after InitializeComponent and before any route or window exists, so failures
            // later in startup still reach the log. This event only reports the crash; it cannot
            // keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // ExceptionObject is typed object; the cast assumes the thrown object is an
                // Exception and would itself throw otherwise.
                ExceptionsHandler.LogException((Exception)e.ExceptionObject);
            };

            // Route keys are the strings pages pass to Shell navigation; renaming one breaks every
            // GoToAsync using it, and registering the same key twice throws.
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
            // This route maps to a view-model type, so Shell will construct that class as the
            // page.
            Routing.RegisterRoute("ListeTraitAdminE", typeof(ListeTraitementAdminEViewModel));
            Routing.RegisterRoute("MenuTraitDeman", typeof(MenuTraitementDemande));
            Routing.RegisterRoute("MenuTraitDemanAdminE", typeof(MenuTraitementDemandeAdminE));
            Routing.RegisterRoute("SupAdmin", typeof(SupAdminPage));
            Routing.RegisterRoute("SupSupAdmin", typeof(ResetSupAdminPage));
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            // A fresh AppShell is built for each window the platform requests.
            return new Window(new AppShell());
        }
    }
}
