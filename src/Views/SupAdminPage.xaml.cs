using GeoCampus.ViewModels;

namespace GeoCampus.Views
{
    public partial class SupAdminPage : ContentPage
    {
        public SupAdminPage(CreerCompteModifCompteViewModel vm)
        {
            InitializeComponent();                             // Initialise l'interface XAML
            BindingContext = vm;                               // Lie le ViewModel à la page
        }

        // Méthode privée pour confirmer la déconnexion
        private async void Deco()
        {
            if (await Shell.Current.DisplayAlert(              // Affiche une boîte de dialogue
                "Deconnexion ?",                               // Titre de la boîte
                "Voulez-vous vraiment vous déconnectez ?",     // Message
                "OUI", "NON"))                                 // Boutons Oui / Non
            {
                // ".." pops this page, which is how logging out is done here.
                await Shell.Current.GoToAsync("..", true);     // Retourne en arrière si OUI
            }
        }

        /// <summary>
        /// Back only asks to log out when this page sits above another one on the stack; at the
        /// root the system back runs as usual. The shell back arrow is hidden in the XAML, so this
        /// and the title image button are the only ways out.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Vérifie si on est dans une page profonde (pas la page racine)
            if (Shell.Current.Navigation.NavigationStack.Count > 1)
            {
                Deco();              // Affiche la confirmation de déconnexion
                // True is returned before the dialog answers, because Deco is async void and is
                // not awaited.
                return true;         // Empêche le retour direct
            }

            return base.OnBackButtonPressed(); // Sinon, comportement normal
        }
    }
}
