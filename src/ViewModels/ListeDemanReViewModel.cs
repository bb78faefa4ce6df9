/*
 * Loads the requests awaiting treatment, opens a detail page for the one the user picks, and
 * records an accept or refuse decision on it. LoadDeman fills Demandes and NumberOfSearchResults
 * through SupaDataBase. GotoTraitDeman copies SelectedDemanInSearch into DemandeInfos, sets
 * StructDeman to the structure's image and navigates to "MenuTraitDemanAdminE". AccepterDeman and
 * RefuserDeman then read DemandeInfos and Message, so DemandeInfos must be set before either runs.
 * Each saves a Traitement, mails the requester, returns to the list and reloads it.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Models;
using GeoCampus.Services;
using Microsoft.Maui.Controls;
using Supabase;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace GeoCampus.ViewModels
{
    public partial class ListeDemanReViewModel : BaseViewModel
    {
        /// <summary>
        /// Replaced as a whole on each load rather than edited item by item.
        /// </summary>
        [ObservableProperty]
        ObservableCollection<Demande> demandes;
        /// <summary>
        /// Image of the open request's structure; null when its URL could not be turned into a Uri.
        /// </summary>
        [ObservableProperty]
        ImageSource structDeman;
        /// <summary>
        /// True only between confirming an acceptance and the end of that handling.
        /// </summary>
        [ObservableProperty]
        bool isAccepting;
        [ObservableProperty]
        bool isRefusing;
        /// <summary>
        /// Optional reply text; when it equals string.Empty, a default reply naming the structure
        /// is sent instead.
        /// </summary>
        [ObservableProperty]
        string message = string.Empty;
        [ObservableProperty]
        bool canLiberate;

        [ObservableProperty]
        int numberOfSearchResults;

        /// <summary>
        /// Typed as Object but cast to Demande in GotoTraitDeman, so any other non-null value
        /// throws InvalidCastException there.
        /// </summary>
        [ObservableProperty]
        Object selectedDemanInSearch;

        /// <summary>
        /// The request being treated, set by GotoTraitDeman and read by both the accept and refuse
        /// paths.
        /// </summary>
        [ObservableProperty]
        Demande demandeInfos;
        public ICommand CommandGoToTraitDeman { get; private set; }
        public ICommand CommandLoadDemandes { get; private set; }
        public ICommand CommandRefuser { get; private set; }
        public ICommand CommandAccepter { get; private set; }
        /// <summary>
        /// Passed to every SupaDataBase this class creates.
        /// </summary>
        Supabase.Client SupaClient { get; set; }
        public ListeDemanReViewModel(Supabase.Client client)
        {
            SupaClient = client;

            // Each command wraps an async void method, so Execute returns at the first await while
            // the work continues.
            CommandGoToTraitDeman = new RelayCommand(GotoTraitDeman);
            CommandLoadDemandes = new RelayCommand(LoadDeman);
            CommandAccepter = new RelayCommand(AccepterDeman);
            CommandRefuser = new RelayCommand(RefuserDeman);
        }


        async void AccepterDeman()
        {


            // True for "Oui"; "Non" returns without changing any state.
            bool b = await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir accepter cette demande ? Votre choix sera irréversible une fois fait.", "Oui", "Non");
            if (b)
            {
                IsBusy = true;
                IsAccepting = true;
                SupaDataBase supa = new SupaDataBase(SupaClient);
                Traitement t = new Traitement();
                // The structure supplies the name for the default reply, and the account supplies
                // the requester's mail address.
                SalleGet s = await supa.GetSpecificSalle(DemandeInfos.IdStruct);
                Compte c = await supa.GetAccount(DemandeInfos.IdCompte);
                DateTime d = DateTime.Now;
                // Drops seconds: 14:37:52 becomes 14:37:00, then ToString formats it in the
                // current culture.
                DateTime dt = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
                t.DateDuTraitement = dt.ToString();
                if (Message != string.Empty)
                {
                    t.MessageDeReponse = Message;
                } else
                {
                    t.MessageDeReponse = "Votre demande de sollicitation de la structure " + s.Nom + " vient d'être approuvée.";
                }
                
                t.Verdict = true;
                // The treating account is the logged-in user, not the requester stored in
                // DemandeInfos.IdCompte.
                t.IdCompte = SeConnecterViewModel.ConnectedAccount.IdCompte;
                t.IdDemande = DemandeInfos.Id;
                // For an Objet of "Salle B" this gives "Réponse : 'Salle B'".
                t.Objet = "Réponse : '" + DemandeInfos.Objet + "'";
                if (await supa.CreateTraitement(t))
                {
                    // The record is saved before this loop, so a failed email is retried here
                    // without writing a second Traitement; ANNULER leaves without the mail.
                    while (true)
                    {
                        if (await GestMail.SendMailToAdminE(DemandeInfos, c.EMail, t))
                        {
                            await Shell.Current.DisplayAlert("Succès", "Votre traitement a bien été enregistré.", "OK");
                            await Shell.Current.GoToAsync("..", true);
                            // Not awaited; the list reload waits 500 ms and then runs after this
                            // method moves on.
                            LoadDeman();
                            break;
                        }
                        else if (!await Shell.Current.DisplayAlert("Erreur mail", "Une erreur s'est produite lors de l'envoie d'une notification au demandeur.", "RENVOYER", "ANNULER"))
                        {
                            // The treatment stays saved: back to the list without the mail.
                            await Shell.Current.GoToAsync("..", true);
                            LoadDeman();
                            break;
                        }
                    }

                } else
                {
                    // Nothing is mailed and the page stays open, so the user can confirm again.
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'enregistrement de votre traitement.", "OK");
                    
                }
                // Reached after both the success and failure branches, so the flags clear once the
                // save attempt is handled.
                IsBusy = false;
                IsAccepting = false;
            }

        }

        /// <summary>
        /// Follows the same steps as AccepterDeman, with a false verdict and the refusal text as
        /// default.
        /// </summary>
        async void RefuserDeman()
        {
            bool b = await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir refuser cette demande ? Votre choix sera irréversible une fois fait.", "Oui", "Non");
            if (b)
            {
                IsBusy = true;
                IsRefusing = true;
                SupaDataBase supa = new SupaDataBase(SupaClient);
                Traitement t = new Traitement();
                SalleGet s = await supa.GetSpecificSalle(DemandeInfos.IdStruct);
                Compte c = await supa.GetAccount(DemandeInfos.IdCompte);
                DateTime d = DateTime.Now;
                DateTime dt = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
                t.DateDuTraitement = dt.ToString();
                if (Message != string.Empty)
                {
                    t.MessageDeReponse = Message;
                } else
                {
                    t.MessageDeReponse = "Votre demande de sollicitation de la structure " + s.Nom + " vient d'être refusée.";
                }
                t.Verdict = false;
                t.IdCompte = SeConnecterViewModel.ConnectedAccount.IdCompte;
                t.IdDemande = DemandeInfos.Id;
                t.Objet = "Réponse : '" + DemandeInfos.Objet + "'";
                if (await supa.CreateTraitement(t))
                {
                    while (true)
                    {
                        // "RENVOYER" makes DisplayAlert return true, the negation fails, and the
                        // loop sends the same Traitement again.
                        if (await GestMail.SendMailToAdminE(DemandeInfos, c.EMail, t))
                        {
                            await Shell.Current.DisplayAlert("Succès", "Votre traitement a bien été enregistré.", "OK");
                            await Shell.Current.GoToAsync("..", true);
                            LoadDeman();
                            break;
                        }
                        else if (!await Shell.Current.DisplayAlert("Erreur mail", "Une erreur s'est produite lors de l'envoie d'une notification au demandeur.", "RENVOYER", "ANNULER"))
                        {
                            // The treatment stays saved: back to the list without the mail.
                            await Shell.Current.GoToAsync("..", true);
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
        /// Only building the Uri and the source runs inside the try: a null URL or one that is not
        /// absolute throws here. The image is not downloaded at this point.
        /// </summary>
        async Task LoadImFromURL(string url)
        {
            try
            {
                Uri cacheduri = new Uri(url);
                // Cached copies stay valid for seven days.
                StructDeman = new UriImageSource
                {
                    Uri = cacheduri,
                    CachingEnabled = true,
                    CacheValidity = TimeSpan.FromDays(7)
                };
            } catch (Exception)
            {
                StructDeman = null;
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement de l'image de la structure.", "OK");
            }


        }

        async void LoadDeman()
        {
            // Waits 500 ms before setting IsBusy and querying.
            await Task.Delay(500);
            IsBusy = true;
            try
            {
                Demandes = await new SupaDataBase(SupaClient).GetDemandesToTrait();
                // Demandes is a fresh collection at this point, so the count matches what was just
                // loaded.
                NumberOfSearchResults = Demandes.Count;
            }
            catch (Exception ex)
            {
                // On failure the exception is logged and the previous list and count stay as they
                // were.
                GeoCampus.Handlers.ExceptionsHandler.LogException(ex);
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement des demandes.", "OK");
            }
            IsBusy = false;
        }


        async void GotoTraitDeman()
        {
            // Ignores taps while a load or another opening is in progress.
            if(IsBusy)
            {
                return;
            } else
            {
                if (SelectedDemanInSearch != null)
                {
                    IsBusy = true;
                    SupaDataBase supa = new SupaDataBase(SupaClient);

                    Demande d = (Demande)SelectedDemanInSearch;
                    DemandeInfos = d;
                    // The structure is fetched only for its image URL.
                    SalleGet sg = await supa.GetSpecificSalle(DemandeInfos.IdStruct);


                    await LoadImFromURL(sg.ImURL);
                    // Navigates after StructDeman is set, so the detail page binds to the new
                    // image.
                    await Shell.Current.GoToAsync("MenuTraitDemanAdminE", true);
                    // Clearing the selection lets the same request be picked again later.
                    SelectedDemanInSearch = null;
                    IsBusy = false;

                }
            }
            

        }
    }
}
