/*
 * Loads the treatments recorded for the signed-in account from Supabase and opens a detail popup
 * for the one picked in the list. The load command fills Traitements and NumberOfSearchResults.
 * The detail command copies the selection into TraitementInfos and then builds the popup with this
 * view model. Both commands share IsBusy from the base class, so the detail command does nothing
 * while a fetch is running.
 */
using System.Windows.Input;
using Supabase;
using GeoCampus.Models;
using GeoCampus.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Handlers;
using GeoCampus.Views;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using System.Collections.ObjectModel;

namespace GeoCampus.ViewModels
{
    public partial class ListeTraitementsAdminEViewModel : BaseViewModel
    {
        public ICommand CommandOpenDetailTrait { get; set; }
        public ICommand CommandLoadTraitements { get; set; }
        /// <summary>
        /// Supabase client given to the constructor; each load wraps it in a new SupaDataBase.
        /// </summary>
        private Client SupaClient { get; set; }

        [ObservableProperty]
        private int numberOfSearchResults;

        [ObservableProperty]
        private object selectedTraitInSearch;

        [ObservableProperty]
        private Traitement traitementInfos;

        [ObservableProperty]
        private ObservableCollection<Traitement> traitements;

        /// <summary>
        /// Holds the most recently created detail popup, replaced on each open.
        /// </summary>
        DetailTraitement Detail;

        public ListeTraitementsAdminEViewModel(Client client)
        {
            SupaClient = client;
            CommandOpenDetailTrait = new RelayCommand(OpenDetailTrait);
            CommandLoadTraitements = new RelayCommand(LoadTrait);
        }

        /// <summary>
        /// Runs as async void through RelayCommand, so errors are caught here and shown as an
        /// alert. IsBusy is raised only after the 500 ms delay, so a detail open during that window
        /// is not blocked.
        /// </summary>
        async void LoadTrait()
        {
            await Task.Delay(500);
            IsBusy = true;
            try
            {
                //Lire la liste des traitements realisés par l'utilisateur
                Traitements = await new SupaDataBase(SupaClient).GetTraitement(SeConnecterViewModel.ConnectedAccount.IdCompte);
                // A null result would throw here and be handled by the catch below.
                NumberOfSearchResults = Traitements.Count;
            }
            catch (Exception ex)
            {
                ExceptionsHandler.LogException(ex);
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement des traitements.", "OK");
            }
            // Reached after success or a handled error, clearing the busy flag in both cases.
            IsBusy = false;
        }

        //ouvrir les details d un traitement
        async void OpenDetailTrait()
        {
            // Does nothing during a fetch or another open, or when nothing is selected.
            if (IsBusy) return;
            if (SelectedTraitInSearch != null)
            {
                IsBusy = true;
                // The selection must be a Traitement; this cast sits outside the try.
                var selectedTrait = (Traitement)SelectedTraitInSearch;

                // Set before the popup is built, so DetailTraitement receives this view model with
                // the chosen treatment already in place.
                TraitementInfos = selectedTrait;

                // Ouvrir le popup de détail
                 try
                {
                    Detail = new DetailTraitement(this);
                    // Busy is dropped before awaiting the popup, so the view is not held busy
                    // while the popup stays open.
                    IsBusy = false;
                    await Shell.Current.ShowPopupAsync(Detail);
                }
                catch (Exception ex)
                {
                    ExceptionsHandler.LogException(ex);
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'affichage des détails du traitement.", "OK");
                }
                // Runs once the popup has closed or the error alert is dismissed, resetting the
                // selection to null.
                SelectedTraitInSearch = null;
                IsBusy = false;
            }
        }

}
}
