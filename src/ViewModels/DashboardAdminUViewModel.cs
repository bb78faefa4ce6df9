/*
 * Backs the university admin dashboard with nine navigation commands and a logout command, each a
 * RelayCommand built once in the constructor. Each handler sets IsBusy, awaits an animated
 * GoToAsync to a fixed route string, then awaits the inherited Pause. No state is shared between
 * handlers beyond IsBusy, so they can be called in any order.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows.Input;
namespace GeoCampus.ViewModels
{
    /// <summary>
    /// University admin dashboard: same pattern as the school admin one, with one command per
    /// management or list screen.
    /// </summary>
    public class DashboardAdminUViewModel:BaseViewModel
    {
        public ICommand CommandAllerMenuGestInfra
        {
            get; private set;
        }
        public ICommand CommandAllerMenuGestCompte
        {
            get; private set;
        }
        public ICommand CommandAllerMenuGestDeman
        {
            get; private set;
        }
        public ICommand CommandAllerMenuEnreInfra
        {
            get; private set;
        }
        public ICommand CommandAllerMenuModifInfra
        {
            get; private set;
        }

        public ICommand CommandAllerMenuListeInfra
        {
            get; private set;
        }
        public ICommand CommandAllerMenuListeTrait
        {
            get; private set;
        }
        public ICommand CommandAllerMenuCreerCompte
        {
            get; private set;
        }

        public ICommand CommandAllerMenuModifCompte
        {
            get; private set;
        }

        public ICommand CommandDeconnexion
        {
            get; private set;
        }
        /// <summary>
        /// Ten commands are wired here, one per property; the assignment order differs from
        /// declaration order but has no effect because each command is independent.
        /// </summary>
        public DashboardAdminUViewModel()
        {
            CommandAllerMenuGestInfra = new RelayCommand(GoToGestInfra);
            CommandAllerMenuGestCompte = new RelayCommand(GoToGestCompte);
            CommandDeconnexion = new RelayCommand(Deco);
            CommandAllerMenuEnreInfra = new RelayCommand(GoToEnreInfra);
            CommandAllerMenuModifInfra = new RelayCommand(GoToModifInfra);
            CommandAllerMenuListeInfra = new RelayCommand(GoToListeInfra);
            CommandAllerMenuCreerCompte = new RelayCommand(GoToCreerCompte);
            CommandAllerMenuModifCompte = new RelayCommand(GoToModifCompte);
            CommandAllerMenuGestDeman = new RelayCommand(GoToGestDeman);
            CommandAllerMenuListeTrait = new RelayCommand(GoToListeTrait);
        }

        /// <summary>
        /// GoToAsync is awaited before Pause, so Pause starts only after the animated transition to
        /// the target route has completed.
        /// </summary>
        async void GoToGestInfra()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("GestInfra", true);
            await Pause();
        }

        async void GoToGestCompte()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("GestCompte", true);
            await Pause();
        }
        async void GoToGestDeman()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("GestDeman", true);
            await Pause();
        }

        async void GoToModifInfra()
        {
            IsBusy = true;
            // The route literal ModifierInfra is longer than the command name
            // CommandAllerMenuModifInfra; Shell resolves the literal, so it must match a
            // registered route name exactly.
            await Shell.Current.GoToAsync("ModifierInfra", true);
            await Pause();
        }

        async void GoToEnreInfra()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("EnregistrerInfra", true);
            await Pause();
        }
        async void GoToListeInfra()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("ListeInfra", true);
            await Pause();
        }

        async void GoToListeTrait()
        {
            IsBusy = true; 
            // ListeTrait is a different route from the school dashboard's ListeTraitAdminE, so the
            // two dashboards navigate to separate route names.
            await Shell.Current.GoToAsync("ListeTrait", true);
            await Pause();
        }

        async void GoToCreerCompte()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("CreerCompte", true);
            await Pause();
        }

        async void GoToModifCompte()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("ModifCompte", true);
            await Pause();
        }

        /// <summary>
        /// Same confirmation flow as the school admin dashboard: only "OUI" navigates back with "..".
        /// </summary>
        async void Deco()
        {
            // IsBusy goes up before the alert is shown, so it is already set while the user
            // decides.
            IsBusy = true;
            Boolean retoure =  await Shell.Current.DisplayAlert("Deconnexion ?", "Voulez-vous vraiment vous déconnectez ?", "OUI", "NON");
            if (retoure == true)
            {
                await Shell.Current.GoToAsync("..", true);
            }
            // Runs after both answers; a declined logout leaves this page in place but still
            // passes through Pause.
            await Pause();
        }


    }
}
