/*
 * Backs the app shell's side menu: each button is bound to a RelayCommand that opens an external
 * page, shows a share sheet or a placeholder alert, or navigates the shell. Opening the about or
 * sign-in page closes the flyout and disables it, and CommandUnlockHamburgerMenu goes back one
 * level and turns the flyout on again, so the two are meant to be used in pairs. The private
 * counter geo is shared by CommandValid and CommandReset: the reset page opens only once Valid has
 * been called twice, and the counter then returns to zero.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Handlers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Supabase;

namespace GeoCampus.ViewModels
{
    public class FlyoutContentViewModel : BaseViewModel
    {
        public ICommand Instagram { get; private set; }
        public ICommand Discord { get; private set; }
        public ICommand LinkedIn { get; private set; }
        public ICommand Accueil { get; private set; }
        public ICommand APropos { get; private set; }
        public ICommand Partage { get; private set; }
        public ICommand Note { get; private set; }
        public ICommand Connect { get; private set; }
        /// <summary>
        /// Counted up by Valid and read by GotoReset; only the exact value 2 opens the reset page,
        /// so three Valid calls before a reset leave it at 3 and the reset does nothing.
        /// </summary>
        private int geo;
        public ICommand CommandReset { get; private set; }
        public ICommand CommandValid { get; private set; }
        public ICommand CommandUnlockHamburgerMenu { get; private set; }

        public FlyoutContentViewModel()
        {
            Accueil = new RelayCommand(CommandAccueilBtnClicked);
            Connect = new RelayCommand(CommandConnectBtnClicked);
            Partage = new RelayCommand(CommandPartageBtnClicked);
            Note = new RelayCommand(CommandNoteBtnClicked);            
            APropos = new RelayCommand(CommandAProposBtnClicked);
            CommandUnlockHamburgerMenu = new RelayCommand(UnlockHamburgerMenu);
            Instagram = new RelayCommand(CommandInstaBtnClicked);
            Discord = new RelayCommand(CommandDiscordBtnClicked);
            LinkedIn = new RelayCommand(CommandLinkedInBtnClicked);
            CommandReset = new RelayCommand(GotoReset);
            CommandValid = new RelayCommand(Valid);
        }

        #region commands
        /// <summary>
        /// Opens a fixed external profile link through the platform launcher, with IsBusy set while
        /// the launch runs.
        /// </summary>
        private async void CommandInstaBtnClicked()
        {
            IsBusy = true;
            await Launcher.OpenAsync("https://www.instagram.com/campus_team_example");            
            await Pause();
        }

        private async void CommandLinkedInBtnClicked()
        {
            IsBusy = true;
            // Shows only a placeholder alert; no link is opened for this button.
            await Shell.Current.DisplayAlert("Fonctionnalité future", "Cette fonctionnalité sera implémentée prochainement.", "OK");
            await Pause();
        }

        private async void CommandDiscordBtnClicked()
        {
            IsBusy = true;
            await Launcher.OpenAsync("https://discord.gg/example");
            await Pause();
        }

        /// <summary>
        /// Pops one level off the navigation stack, then turns back on the flyout that
        /// LockHamburgerMenu disabled when the about or sign-in page was opened.
        /// </summary>
        private void UnlockHamburgerMenu()
        {
            Shell.Current.GoToAsync("..");
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
        }


        private void LockHamburgerMenu()
        {
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
        }

        private void DisableFlyout()
        {
            Shell.Current.FlyoutIsPresented = false;

        }

        private async void CommandAProposBtnClicked()
        {
            // The title check keeps a second copy of the about page from being pushed when the
            // button is pressed while already on it; the flyout is closed and locked in both
            // cases.
            if (Shell.Current.CurrentPage.Title != "APropos")
            {
                await Shell.Current.GoToAsync("APropos");
            }
            
            DisableFlyout();
            LockHamburgerMenu();
        }

        private async void CommandAccueilBtnClicked()
        {
            // The triple-slash route makes PagePrincipal the root instead of pushing it onto the
            // stack; the flyout stays enabled.
            await Shell.Current.GoToAsync("///PagePrincipal");
            DisableFlyout();
        }

        private async void CommandPartageBtnClicked()
        {
            IsBusy = true;
            try
            {
                // Opens the system share sheet with a fixed message and link; a failure is logged
                // rather than shown, and Pause still runs afterwards.
                await Share.Default.RequestAsync(new ShareTextRequest
                {
                    Title = "Partager à travers :",
                    Text = "Viens explorer l'université de Valbourg avec moi à travers GeoCampus !!",
                    Uri = "https://geocampus.fr.uptodown.com/android"
                });
            }
            catch (Exception ex)
            {
                ExceptionsHandler.LogException(ex);
            }
            await Pause();
        }


        private async void CommandConnectBtnClicked()
        {
            // The title checked is SeConnecter while the route pushed is Connect, so the duplicate
            // check works only if the page behind that route carries that title.
            if (Shell.Current.CurrentPage.Title != "SeConnecter")
            {
                await Shell.Current.GoToAsync("Connect");
            }

            DisableFlyout();
            LockHamburgerMenu();
        }

        private async void CommandNoteBtnClicked()
        {
            await Shell.Current.DisplayAlert("Fonctionnalité future", "Cette fonctionnalité sera implémentée prochainement.", "OK");
        }

        private async void GotoReset()
        {
            if (geo == 2)
            {
                geo = 0;
                // Navigates without animation and disables the flyout, so the reset page has no
                // side menu until CommandUnlockHamburgerMenu runs.
                await Shell.Current.GoToAsync("SupSupAdmin", false);
                Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;
                await Pause();
            }
        }

        private void Valid()
        {
            geo++;
        }

        #endregion
    }

}
