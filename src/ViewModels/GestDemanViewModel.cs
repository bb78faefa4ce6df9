/*
 * Lets a signed-in account process pending requests. LoadDeman fills Demandes from the database,
 * and GotoTraitDeman stores the chosen request in DemandeInfos, loads its structure image and
 * opens the treatment page. AccepterDeman or RefuserDeman then records a verdict: each builds a
 * Traitement dated to the current minute, saves it, and mails the requester. If the mail fails,
 * the user can resend until it succeeds or cancel; in both cases the view returns to the list and
 * reloads. The handlers share DemandeInfos, Message and IsBusy, so GotoTraitDeman must run before
 * either verdict command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Models;
using GeoCampus.Services;
using Supabase;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace GeoCampus.ViewModels
{
    public partial class GestDemanViewModel : BaseViewModel
    {
        [ObservableProperty]
        private ObservableCollection<Demande> demandes;
        [ObservableProperty]
        private ImageSource structDeman;
        public ICommand CommandGoToTraitDeman { get; set; }
        public ICommand CommandLoadDemandes { get; set; }
        public ICommand CommandRefuser { get; set; }
        public ICommand CommandAccepter { get; set; }
        /// <summary>
        /// Client passed to the constructor; a new SupaDataBase wrapper is built around it for each
        /// operation.
        /// </summary>
        private Client SupaClient { get; set; }
        /// <summary>
        /// Separate progress flags for the two verdicts, raised only between the confirmation and
        /// the end of the matching handler.
        /// </summary>
        [ObservableProperty]
        private bool isAccepting, isRefusing;

        /// <summary>
        /// Optional reply typed by the reviewer; when it stays empty, the verdict writes a default
        /// message that names the structure.
        /// </summary>
        [ObservableProperty]
        private string message = string.Empty;
        [ObservableProperty]
        private int numberOfSearchResults;
        /// <summary>
        /// Bound to the list's selection; GotoTraitDeman casts it to Demande and clears it after
        /// navigating, so the same item can be picked again.
        /// </summary>
        [ObservableProperty]
        private object selectedDemanInSearch;
        /// <summary>
        /// The request being processed; both verdict handlers read its ids, its Objet and its data
        /// for the mail.
        /// </summary>
        [ObservableProperty]
        private Demande demandeInfos;


        public GestDemanViewModel(Client client)
        {
            SupaClient = client;
            CommandGoToTraitDeman = new RelayCommand(GotoTraitDeman);
            CommandLoadDemandes = new RelayCommand(LoadDeman);
            CommandAccepter = new RelayCommand(AccepterDeman);
            CommandRefuser = new RelayCommand(RefuserDeman);
        }


        private async void AccepterDeman()
        {
            // Nothing is fetched or written unless the user answers Oui in the confirmation
            // dialog.
            if(await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir accepter cette demande ? Votre choix sera irréversible une fois fait.", "Oui", "Non"))
            {
                IsBusy = true;
                IsAccepting = true;
                SupaDataBase supa = new SupaDataBase(SupaClient);
                Traitement traitementToCreate = new Traitement();
                // The structure and the requester's account are fetched first: the structure name
                // feeds the default reply and the account's address is where the mail goes.
                SalleGet Structure = await supa.GetSpecificSalle(DemandeInfos.IdStruct);
                Compte Demandeur = await supa.GetAccount(DemandeInfos.IdCompte);
                DateTime now = DateTime.Now;
                // Drops seconds and sub-second parts, so 14:37:52.8 becomes 14:37:00, before
                // ToString formats it with the current culture.
                DateTime d = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                traitementToCreate.DateDuTraitement = d.ToString();
                if (Message != string.Empty)
                {
                    traitementToCreate.MessageDeReponse = Message;
                }
                else
                {
                    traitementToCreate.MessageDeReponse = $"Votre demande de sollicitation de la structure {Structure.Nom} vient d'être approuvée.";
                }
                traitementToCreate.Verdict = true;
                // The processing account is the one held in SeConnecterViewModel.ConnectedAccount,
                // so a sign-in must have happened before this runs.
                traitementToCreate.IdCompte = SeConnecterViewModel.ConnectedAccount.IdCompte;
                traitementToCreate.IdDemande = DemandeInfos.Id;
                traitementToCreate.Objet = $"Réponse : '{DemandeInfos.Objet}'";


                // The mail is tried only after the treatment has been saved; a failed save shows
                // an error and stays on the page without mailing.
                if ( await supa.CreateTraitement(traitementToCreate))
                {
                    // Repeats until the mail is sent or the user picks ANNULER in the error
                    // dialog; RENVOYER sends again with the same request, address and treatment.
                    while (true)
                    {
                        if(await GestMail.SendMailToAdminE(DemandeInfos, Demandeur.EMail, traitementToCreate))
                        {
                            await Shell.Current.DisplayAlert("Succès", "Votre traitement a bien été enregistré.", "OK");
                            await Shell.Current.GoToAsync("..");
                            LoadDeman();
                            break;
                        }
                        else if (!await Shell.Current.DisplayAlert("Erreur mail", "Une erreur s'est produite lors de l'envoie d'une notification au demandeur.", "RENVOYER", "ANNULER"))
                        {
                            // The treatment stays saved: back to the list without the mail.
                            await Shell.Current.GoToAsync("..");
                            LoadDeman();
                            break;
                        }
                    }
                }
                else
                {
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'enregistrement de votre traitement.", "OK");
                }
                IsBusy = false;
                IsAccepting = false;

            }

            
            
        }

        /// <summary>
        /// Same flow as AccepterDeman, except that Verdict is false, the default reply speaks of a
        /// refusal, and IsRefusing is the flag raised.
        /// </summary>
        private async void RefuserDeman()
        {
            if (await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir refuser cette demande ? Votre choix sera irréversible une fois fait.", "Oui", "Non"))
            {
                IsBusy = true;
                IsRefusing = true;
                SupaDataBase supa = new SupaDataBase(SupaClient);
                Traitement traitementToCreate = new Traitement();

                SalleGet Structure = await supa.GetSpecificSalle(DemandeInfos.IdStruct);
                Compte Demandeur = await supa.GetAccount(DemandeInfos.IdCompte);
                DateTime now = DateTime.Now;
                DateTime d = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                traitementToCreate.DateDuTraitement = d.ToString();
                if (Message != string.Empty)
                {
                    traitementToCreate.MessageDeReponse = Message;
                }
                else
                {
                    traitementToCreate.MessageDeReponse = $"Votre demande de sollicitation de la structure {Structure.Nom} vient d'être refusée.";
                }
                traitementToCreate.Verdict = false;
                traitementToCreate.IdCompte = SeConnecterViewModel.ConnectedAccount.IdCompte;
                traitementToCreate.IdDemande = DemandeInfos.Id;
                traitementToCreate.Objet = $"Réponse : '{DemandeInfos.Objet}'";


                if (await supa.CreateTraitement(traitementToCreate))
                {
                    while (true)
                    {
                        if (await GestMail.SendMailToAdminE(DemandeInfos, Demandeur.EMail, traitementToCreate))
                        { 
                            await Shell.Current.DisplayAlert("Succès", "Votre traitement a bien été enregistré.", "OK");
                            await Shell.Current.GoToAsync("..");
                            LoadDeman();
                            break;
                        }
                        else if (!await Shell.Current.DisplayAlert("Erreur mail", "Une erreur s'est produite lors de l'envoie d'une notification au demandeur.", "RENVOYER", "ANNULER"))
                        {
                            // The treatment stays saved: back to the list without the mail.
                            await Shell.Current.GoToAsync("..");
                            LoadDeman();
                            break;
                        }
                    }
                    
                }
                else
                {
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'enregistrement de votre traitement.", "OK");
                }
                IsRefusing = false;
                IsBusy = false;
            }
            

            
        }

        /// <summary>
        /// Builds an image source from the structure URL, cached for seven days; a URL the Uri
        /// constructor rejects leaves StructDeman null and shows an error.
        /// </summary>
        private async Task LoadImFromURL(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                StructDeman = new UriImageSource
                {
                    Uri = uri,
                    CachingEnabled = true,
                    CacheValidity = TimeSpan.FromDays(7)
                };
            }
            catch (Exception)
            {
                StructDeman = null;
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement de l'image de la structure.", "OK");
            }
        }

        private async void LoadDeman()
        {
            // Waits half a second before raising IsBusy and querying; IsBusy is lowered again
            // whether the load succeeds or fails.
            await Task.Delay(500);
            IsBusy = true;
            try
            {
                // Replaces the whole collection, so bindings receive a new Demandes instance
                // rather than item changes; the result count is taken from it.
                Demandes = await new SupaDataBase(SupaClient).GetDemandesToTrait();
                NumberOfSearchResults = Demandes.Count;
            }
            catch (Exception ex)
            {
                GeoCampus.Handlers.ExceptionsHandler.LogException(ex);
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement des demandes.", "OK");
            }
            IsBusy = false;
        }

        private async void GotoTraitDeman()
        {
            // Ignores selections while another operation holds IsBusy, which keeps a second tap
            // from starting a parallel navigation.
            if (IsBusy)
            {
                return;
            }
            if(SelectedDemanInSearch != null)
            {
                IsBusy = true;
                SupaDataBase supa = new SupaDataBase(SupaClient);
                Demande DemandeSelected = (Demande)SelectedDemanInSearch;
                DemandeInfos = DemandeSelected;
                SalleGet structInfo = await supa.GetSpecificSalle(DemandeInfos.IdStruct);
                // The image is loaded before navigating, so the treatment page opens with
                // StructDeman already set.
                await LoadImFromURL(structInfo.ImURL);
                await Shell.Current.GoToAsync("MenuTraitDeman");
                SelectedDemanInSearch = null;
                IsBusy = false;
                
            }
        }



    }
}
