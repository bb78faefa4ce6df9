/*
 * Shows the signed-in account's own requests and opens a popup with the details of one of them.
 * LoadDeman queries the requests for the account in SeConnecterViewModel.ConnectedAccount.
 * OpenDetailDeman fetches the verdict of the selected request, stores it in Verdict and the
 * request in DemandeInfos, and shows a DetailDemande popup constructed with this view model.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Handlers;
using GeoCampus.Models;
using GeoCampus.Services;
using GeoCampus.Views;
using Supabase;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace GeoCampus.ViewModels
{
    public partial class ListeDemandeViewModel : BaseViewModel
    {
        [ObservableProperty]
        private ObservableCollection<Demande> demandes;
        public ICommand CommandOpenDetailDeman { get; private set; }
        public ICommand CommandLoadDemandes { get; private set; }
        public ICommand CommandRefuser { get; private set; }
        public ICommand CommandAccepter { get; private set; }
        private Client SupaClient { get; set; }
        [ObservableProperty]
        private bool isAccepting, isRefusing;

        /// <summary>
        /// Holds the integer returned by CheckIfAcceptedOrRefused for the request shown in the
        /// popup.
        /// </summary>
        [ObservableProperty]
        private int verdict;

        [ObservableProperty]
        private int numberOfSearchResults;
        [ObservableProperty]
        private object selectedDemanInSearch;
        [ObservableProperty]
        private Demande demandeInfos;
        /// <summary>
        /// The popup most recently opened; a new one is constructed with this view model for each
        /// opening.
        /// </summary>
        private DetailDemande Detail;

        public ListeDemandeViewModel(Client client)
        {
            SupaClient = client;
            CommandOpenDetailDeman = new RelayCommand(OpenDetailDeman);
            CommandLoadDemandes = new RelayCommand(LoadDeman);
        }


        private async void LoadDeman()
        {
            await Task.Delay(500);
            IsBusy = true;
            try
            {
                // Filters by the connected account's id, so ConnectedAccount must be set before
                // this runs; the half-second delay and busy handling match the processing list.
                Demandes = await new SupaDataBase(SupaClient).GetDemandes(SeConnecterViewModel.ConnectedAccount.IdCompte);
                NumberOfSearchResults = Demandes.Count;
            }
            catch (Exception ex)
            {
                ExceptionsHandler.LogException(ex);
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement des demandes.", "OK");
            }
            IsBusy = false;
        }

        private async void OpenDetailDeman() 
        {
            if (IsBusy)
            {
                return;
            }
            if (SelectedDemanInSearch != null)
            {
                IsBusy = true;
                SupaDataBase supa = new SupaDataBase(SupaClient);
                Demande DemandeSelected = (Demande)SelectedDemanInSearch;
                DemandeInfos = DemandeSelected;
                try
                {
                    int verdict = await supa.CheckIfAcceptedOrRefused(DemandeSelected);
                    Verdict = verdict;
                    Detail = new DetailDemande(this);
                    // IsBusy is lowered before the popup is awaited, because the await lasts until
                    // the popup is closed.
                    IsBusy = false;
                    await Shell.Current.ShowPopupAsync(Detail);
                }
                catch (Exception ex)
                {
                    ExceptionsHandler.LogException(ex);
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'affichage des détails de la demande.", "OK");
                }
                // The selection is cleared once the popup closes or an error has been shown, so
                // the same request can be opened again.
                SelectedDemanInSearch = null;
                IsBusy = false;
            }
        }

        

        
    }
}
