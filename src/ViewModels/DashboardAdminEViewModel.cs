/*
 * Backs the school admin dashboard with five navigation commands and a logout command, each a
 * RelayCommand created once in the constructor and exposed through a property with a private
 * setter. Every handler runs in the same order: raise IsBusy, await an animated Shell operation,
 * then await the inherited Pause. Logout first awaits an alert and only navigates when that alert
 * returns true.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows.Input;

namespace GeoCampus.ViewModels
{
    /// <summary>
    /// School admin dashboard: each command opens one screen through Shell navigation, and logout
    /// asks for confirmation before leaving.
    /// </summary>
    public class DashboardAdminEViewModel : BaseViewModel
    {
        public ICommand CommandDeconnexion
        {
            get; private set;
        }

        public ICommand CommandAllerMenuSolliciterInfra
        {
            get; private set;
        }
        public ICommand CommandAllerMenuDemanAdminE
        {
            get; private set;
        }

        public ICommand CommandAllerMenuListeDemanEnvoyAdminE
        {
            get; private set;
        }

        public ICommand CommandAllerMenuListeDemanRecuAdminE
        {
            get; private set;
        }

        public ICommand CommandAllerMenuListeTraitementsAdminE
        {
            get; private set;
        }

        /// <summary>
        /// A RelayCommand built from a plain Action reports CanExecute as true, so the bound
        /// buttons stay enabled while IsBusy is set.
        /// </summary>
        public DashboardAdminEViewModel()
        {
            CommandDeconnexion = new RelayCommand(Deco);
            CommandAllerMenuSolliciterInfra = new RelayCommand(GoToSolliInfra);
            CommandAllerMenuDemanAdminE = new RelayCommand(GoToMenuDeman);
            CommandAllerMenuListeDemanEnvoyAdminE = new RelayCommand(GoToListeDemanEnvoy);
            CommandAllerMenuListeDemanRecuAdminE = new RelayCommand(GoToListeDemanRecu);
            CommandAllerMenuListeTraitementsAdminE = new RelayCommand(GoToListTraitements);
        }

        async void Deco()
        {
            IsBusy = true;
            // DisplayAlert resolves to true only when OUI, the accept button, is tapped; NON gives
            // false.
            Boolean retoure = await Shell.Current.DisplayAlert("Deconnexion ?", "Voulez-vous vraiment vous déconnectez ?", "OUI", "NON");
            if( retoure == true)
            {
                // The relative route .. pops one page off the Shell navigation stack.
                await Shell.Current.GoToAsync("..",true);
            }
            // Reached on both answers, so a declined logout keeps this page but still awaits
            // Pause.
            await Pause();
        }

        async void GoToSolliInfra()
        {
            IsBusy = true; 
            await Shell.Current.GoToAsync("SolliInfra", true);
            await Pause();
        }

        async void GoToMenuDeman()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("MenuDemanAdminE", true);
            await Pause();
        }

        async void GoToListeDemanEnvoy()
        {
            IsBusy = true;
            // The literal route, not the command name, is what Shell resolves: the sent-requests
            // command targets ListeDeman and the received one ListeDemanRe.
            await Shell.Current.GoToAsync("ListeDeman", true);
            await Pause();
        }

        async void GoToListeDemanRecu()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("ListeDemanRe", true);
            await Pause();
        }

        async void GoToListTraitements()
        {
            IsBusy = true;
            await Shell.Current.GoToAsync("ListeTraitAdminE", true);
            await Pause();
        }
    }
}
