/*
 * Backs the pages where a user searches campus structures, views one in a popup and sends a
 * request to occupy it. The search commands fill Structures from Supabase by query text and type
 * index. The details command copies the picked item into the bound fields and opens a
 * DetailStructureSolliciter popup. The sollicitation command stores the picked room in
 * StructSollicitated, navigates to the request page and closes that popup. The send command checks
 * the period, availability and duplicates before saving a Demande and mailing its receiver, while
 * the search, details and navigation commands return early whenever IsBusy is set.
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
    public partial class SolliciterInfraViewModel : BaseViewModel
    {
        /// <summary>
        /// The position of each label matters: SelectedTypeIndex 0 to 4 picks GetInfras, GetSalles,
        /// GetSallesParti, GetSurfaces or GetStructures in that order, and
        /// ShowDetailsOfSelectedStructure sets SelectedTypeIndex2 to the same positions, for
        /// example 3 for a surface.
        /// </summary>
        public List<string> TypesInfra { get; set; } =
        [
            "Ecole / Faculté / Administration",
            "Salle",
            "Salle particulière",
            "Surface",
            "(Toutes)",
        ];
        public ICommand CommandShowDetails { get; set; }
        public ICommand CommandEnvoieDemande { get; set; }
        public ICommand CommandGotoSollicitationPage { get; set; }
        public ICommand CommandSearch { get; private set; }
        public ICommand CommandClearSearchResults { get; private set; }
        public ICommand CommandSearchResultsDependingOnSelectedType { get; private set; }
        /// <summary>
        /// Each command wraps this client in its own new SupaDataBase before using it.
        /// </summary>
        private Supabase.Client SupaClient { get; set; }

        /// <summary>
        /// Set by LoadImFromURL; null when the structure's image URL could not be turned into a
        /// Uri.
        /// </summary>
        [ObservableProperty]
        Microsoft.Maui.Controls.ImageSource pathToImageDetail;

        //Détails des structures
        [ObservableProperty]
        DateTime now = DateTime.Now;
        [ObservableProperty]
        string nomField = string.Empty;
        [ObservableProperty]
        string descripField = string.Empty;
        [ObservableProperty]
        string message = string.Empty;
        [ObservableProperty]
        DateTime dateDebut;
        [ObservableProperty]
        DateTime dateFin;
        [ObservableProperty]
        TimeSpan dateDebutHeure;
        [ObservableProperty]
        TimeSpan dateFinHeure;
        [ObservableProperty]
        string dateCreationString = string.Empty;
        [ObservableProperty]
        string nomDirigeant = string.Empty;
        [ObservableProperty]
        string contenance = string.Empty;
        [ObservableProperty]
        string contenance2 = string.Empty;
        [ObservableProperty]
        string selectedType = string.Empty;
        [ObservableProperty]
        string selectedProprio = string.Empty;
        [ObservableProperty]
        string selectedTypeSalle = string.Empty;
        [ObservableProperty]
        string selectedSurface = string.Empty;
        /// <summary>
        /// Index into TypesInfra for the structure shown in the details popup, kept apart from
        /// SelectedTypeIndex, which drives the search filter.
        /// </summary>
        [ObservableProperty]
        int selectedTypeIndex2;
        //Onglet d'envoie d'une demande
        [ObservableProperty]
        int selectedProprioIndex;

        //Onglet de recherche
        [ObservableProperty]
        int selectedTypeIndex = -1;
        [ObservableProperty]
        string query = string.Empty;
        [ObservableProperty]
        int numberOfSearchResults;
        /// <summary>
        /// Holds the list the last search returned and is replaced as a whole, except when
        /// ClearSearchResults empties it; it stays null until the first search assigns it.
        /// </summary>
        [ObservableProperty]
        ObservableCollection<object> structures;
        [ObservableProperty]
        Microsoft.Maui.Controls.SelectionMode selectionMode = Microsoft.Maui.Controls.SelectionMode.Single;
        /// <summary>
        /// The item picked in the results, handled as a SurfaceGet, SalleGet or InfrastructureGet;
        /// ShowDetailsOfSelectedStructure resets it to null once the popup closes.
        /// </summary>
        [ObservableProperty]
        object selectedStructInSearch;
        [ObservableProperty]
        string objet = string.Empty;

        /// <summary>
        /// The commands wrap async void methods, so the UI does not wait for them; the IsBusy
        /// checks inside are what keep a second tap from starting a second run.
        /// </summary>
        public SolliciterInfraViewModel(Supabase.Client client)
        {
            SupaClient = client;
            CommandEnvoieDemande = new RelayCommand(CommandEnvoie);
            CommandGotoSollicitationPage = new RelayCommand(GotoSolliPage);
            CommandShowDetails = new RelayCommand(ShowDetailsOfSelectedStructure);
            CommandSearch = new RelayCommand(Search);
            CommandClearSearchResults = new RelayCommand(ClearSearchResults);
            CommandSearchResultsDependingOnSelectedType = new RelayCommand(SearchResultsDependingOnSelectedType);
        }
        /// <summary>
        /// Set by GotoSolliPage from the selection and read by CommandEnvoie, so the request page
        /// must be reached through GotoSolliPage before a request can be sent.
        /// </summary>
        private SalleGet StructSollicitated;
        /// <summary>
        /// The popup opened by ShowDetailsOfSelectedStructure; GotoSolliPage closes it after
        /// navigating, so the details must have been shown first.
        /// </summary>
        private DetailStructureSolliciter Detail;
        /// <summary>
        /// Accepts any period whose end day is after its start day; otherwise a single day needs at
        /// least one hour, and a single day that is today must also start after the current time.
        /// At 10:30 today, 11:00-12:00 passes, 10:00-11:00 fails on the clock and 11:00-11:45 fails
        /// on length.
        /// </summary>
        private bool CheckDate()
        {
            if (DateDebut.Date < DateFin.Date)
                return true;
            // The same-day branch below does not recheck the current time, so the check
            // against the clock has to come first.
            if (DateDebut.Date == DateTime.Now.Date)
            {
                if (DateFin.Date == DateTime.Now.Date)
                {
                    // Times are compared as fractional hours: at 10:30 the clock gives 10.5, so a
                    // start of 10:45 (10.75) is accepted.
                    if ((DateFinHeure - DateDebutHeure).TotalHours >= 1 && DateDebutHeure.TotalHours > DateTime.Now.TimeOfDay.TotalHours)
                        return true;
                    return false;
                }
            }
            if (DateDebut.Date == DateFin.Date)
            {
                if ((DateFinHeure - DateDebutHeure).TotalHours >= 1)
                    return true;
                return false;
            }
            // Reached only when the end day is earlier than the start day.
            return false;
        }
        /// <summary>
        /// Validates the period, then checks the connection, availability, user confirmation and an
        /// existing request in that order, saves a Demande and mails its receiver; each failed step
        /// ends in an alert instead of going on. IsBusy is raised after the period check.
        /// </summary>
        private async void CommandEnvoie()
        {
            SupaDataBase supa = new(SupaClient);
            if (CheckDate())
            {
                string year = DateDebut.Year.ToString();
                string month = DateDebut.Month.ToString();
                string day = DateDebut.Day.ToString();
                string hourstart = DateDebutHeure.Hours.ToString();
                string minutestart = DateDebutHeure.Minutes.ToString();
                // Joins the start day with the hour and minute of DateDebutHeure and zero seconds;
                // a start time of 09:30 gives 09:30:00 on the DateDebut day, and any seconds in
                // the TimeSpan are dropped.
                DateTime dated = new(int.Parse(year), int.Parse(month), int.Parse(day), int.Parse(hourstart), int.Parse(minutestart), 00);

                string year2 = DateFin.Year.ToString();
                string month2 = DateFin.Month.ToString();
                string day2 = DateFin.Day.ToString();
                string hourend = DateFinHeure.Hours.ToString();
                string minuteend = DateFinHeure.Minutes.ToString();
                DateTime datef = new(int.Parse(year2), int.Parse(month2), int.Parse(day2), int.Parse(hourend), int.Parse(minuteend), 00);

                string year3 = DateTime.Now.Year.ToString();
                string month3 = DateTime.Now.Month.ToString();
                string day3 = DateTime.Now.Day.ToString();
                string hour3 = DateTime.Now.Hour.ToString();
                string minute3 = DateTime.Now.Minute.ToString();
                // The send time is the current time cut to the minute, so 14:07:52 is stored as
                // 14:07:00.
                DateTime datee = new(int.Parse(year3), int.Parse(month3), int.Parse(day3), int.Parse(hour3), int.Parse(minute3), 00);

                IsBusy = true;
                // CheckInternet is called without await, so the connection test runs synchronously
                // before any network request.
                if (supa.CheckInternet())
                {
                    // The availability check comes before the confirmation dialog, so the user is
                    // never asked to confirm a slot that is already taken.
                    if (await supa.CheckDisponibilite(StructSollicitated.Id, dated, datef))
                    {
                        var ans = await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir envoyer cette demande ? Il vous sera impossible de modifier son contenu après son envoie.", "Oui", "Non");
                        if (ans)
                        {
                            Demande demande = new();
                            // Only the structure id is passed; when an existing request is
                            // reported, nothing is written and the alert tells the user one is
                            // already pending.
                            if (!await supa.CheckDemandeAlreadyExist(StructSollicitated.Id))
                            {
                                // The receiver account is looked up by the owner name stored on
                                // the structure and supplies the e-mail address used after saving.
                                var receverC = await supa.GetAccount(StructSollicitated.Proprio);
                                // Blank subject or message fields fall back to generated text
                                // built from NomField and the chosen period.
                                if (string.IsNullOrWhiteSpace(Objet))
                                    demande.Objet = "Sollicitation de la structure " + NomField;
                                else
                                    demande.Objet = Objet;
                                if (string.IsNullOrWhiteSpace(Message))
                                    demande.MessageDemande = $"Une demande de sollicitation de la structure {NomField} pour la période du {DateDebut:dd/MM/yyyy} - {DateDebutHeure} au {DateFin:dd/MM/yyyy} - {DateFinHeure} vous a été envoyée, \nvous pouvez la consultée dans le menu de gestion des demandes de GeoCampus.";
                                else
                                    demande.MessageDemande = Message;
                                // Sender details come from the static connected account, so a user
                                // must be signed in before this runs.
                                demande.NomEcole = SeConnecterViewModel.ConnectedAccount.Proprietaire;
                                demande.IdCompte = SeConnecterViewModel.ConnectedAccount.IdCompte;
                                // The three dates are stored with DateTime.ToString(), so their
                                // text follows the current culture's date and time format.
                                demande.DateDebut = dated.ToString();
                                demande.DateFin = datef.ToString();
                                demande.DateEnvoie = datee.ToString();
                                demande.IdStruct = StructSollicitated.Id;
                                demande.NomCompteReceveur = StructSollicitated.Proprio;
                                if (await supa.CreateDemande(demande))
                                {
                                    // Once the request is saved, the e-mail is retried each time
                                    // the user taps RENVOYER. The loop exits when sending
                                    // succeeds or the user taps ANNULER; the request stays saved.
                                    while (true)
                                    {
                                        if (await GestMail.SendMail(demande, receverC.EMail))
                                        {
                                            await Shell.Current.DisplayAlert("Succès", "Votre demande a bien été envoyée.", "OK");
                                            break;
                                        }
                                        if (!await Shell.Current.DisplayAlert("Erreur mail", "Une erreur s'est produite lors de l'envoie de la demande.", "RENVOYER", "ANNULER"))
                                            break;
                                    }
                                }
                                else
                                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'enregistrement de votre demande.", "OK");
                            }
                            else
                                await Shell.Current.DisplayAlert("Erreur", "Vous avez déjà une demande en cours concernant cette structure.", "OK");
                        }
                    }
                    else
                    {
                        // Only reached when CheckDisponibilite reports a clash; the returned
                        // occupation text is inserted into the alert as it is.
                        var durée = await supa.GetOccupationPeriod(StructSollicitated.Id);
                        await Shell.Current.DisplayAlert("Navré", "Cette période chevauche une autre période d'occupation de cette structure existante : " + durée + ". Choisissez-en une autre.", "OK");
                    }
                }
                else
                    await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
            }
            else
                await Shell.Current.DisplayAlert("Erreur", "Cette période est invalide, elle est inférieure au temps minimum autorisée qui est d'une heure ou son heure de début est inférieure à l'heure actuelle.", "OK");
            // Runs on every path, including the invalid-period one where IsBusy was never raised.
            IsBusy = false;
        }
        /// <summary>
        /// Takes the current selection as a SalleGet and asks CheckDemandeCanBeSent about its owner
        /// before the request page opens.
        /// </summary>
        private async void GotoSolliPage()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            SupaDataBase sup = new(SupaClient);
            StructSollicitated = (SalleGet)SelectedStructInSearch;
            if (await sup.CheckDemandeCanBeSent(StructSollicitated.Proprio))
            {
                // The popup is closed only after navigation and a 200 ms pause; closing it lets
                // the awaiting ShowPopupAsync in ShowDetailsOfSelectedStructure return.
                await Shell.Current.GoToAsync("MenuEnvoieDeman", true);
                await Task.Delay(200);
                await Detail.CloseAsync();
            }
            else
                await Shell.Current.DisplayAlert("Erreur", "Il semble que le propriétaire de cette structure est indisponible, ou vous essayez de solliciter une structure vous appartenant.", "OK");
            IsBusy = false;
        }
        /// <summary>
        /// Empties the list only when the search box is blank, no type is chosen (-1) and there are
        /// results; with type 1 selected and the box cleared, the room list stays.
        /// </summary>
        private void ClearSearchResults()
        {
            if (string.IsNullOrWhiteSpace(Query) && SelectedTypeIndex == -1 && Structures != null && Structures.Count > 0)
            {
                Structures.Clear();
                NumberOfSearchResults = 0;
            }
        }
        /// <summary>
        /// Lists every structure of the chosen type with no text filter; the index follows
        /// TypesInfra, so 4, "(Toutes)", loads all types.
        /// </summary>
        private async void SearchResultsDependingOnSelectedType()
        {
            if (IsBusy) return;
            SupaDataBase supa = new(SupaClient);
            if (supa.CheckInternet())
            {
                // The fetch and the assignment to Structures run inside a main-thread callback, so
                // the bound collection is replaced on the UI thread. The callback catches its own
                // errors, since a catch around the scheduling would not see them.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        IsBusy = true;
                        switch (SelectedTypeIndex)
                        {
                            case 0: Structures = await supa.GetInfras(); break;
                            case 1: Structures = await supa.GetSalles(); break;
                            case 2: Structures = await supa.GetSallesParti(); break;
                            case 3: Structures = await supa.GetSurfaces(); break;
                            case 4: Structures = await supa.GetStructures(); break;
                            default: break;
                        }
                        // With an index of -1 the switch assigns nothing, so Structures must
                        // already be set or this line throws into the catch below.
                        NumberOfSearchResults = Structures.Count;
                        IsBusy = false;
                    }
                    catch (Exception)
                    {
                        IsBusy = false;
                        await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de votre recherche.", "OK");
                    }
                });
            }
            else
                await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
        }
        /// <summary>
        /// Filters by text: with no type chosen (-1) or type 4 it queries all structures, otherwise
        /// only the chosen type. The test is against string.Empty, so a query of spaces is still
        /// sent, while an empty query only zeroes NumberOfSearchResults and leaves Structures as it
        /// was.
        /// </summary>
        private async void Search()
        {
            if (IsBusy) return;
            SupaDataBase supa = new(SupaClient);
            if (supa.CheckInternet())
            {
                try
                {
                    if (Query != string.Empty)
                    {
                        if (SelectedTypeIndex == -1)
                        {
                            // The callback catches its own errors; the try around it does not.
                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                try
                                {
                                    IsBusy = true;
                                    Structures = await supa.GetStructures(Query);
                                    NumberOfSearchResults = Structures.Count;
                                    IsBusy = false;
                                }
                                catch (Exception)
                                {
                                    IsBusy = false;
                                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de votre recherche.", "OK");
                                }
                            });
                        }
                        else
                        {
                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                try
                                {
                                    IsBusy = true;
                                    switch (SelectedTypeIndex)
                                    {
                                        // Same index mapping as
                                        // SearchResultsDependingOnSelectedType, with the query
                                        // text passed to each fetch.
                                        case 0: Structures = await supa.GetInfras(Query); break;
                                        case 1: Structures = await supa.GetSalles(Query); break;
                                        case 2: Structures = await supa.GetSallesParti(Query); break;
                                        case 3: Structures = await supa.GetSurfaces(Query); break;
                                        case 4: Structures = await supa.GetStructures(Query); break;
                                        default: break;
                                    }
                                    NumberOfSearchResults = Structures.Count;
                                    IsBusy = false;
                                }
                                catch (Exception)
                                {
                                    IsBusy = false;
                                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de votre recherche.", "OK");
                                }
                            });
                        }
                    }
                    else
                    {
                        IsBusy = false;
                        NumberOfSearchResults = 0;
                    }
                }
                catch (Exception)
                {
                    IsBusy = false;
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de votre recherche.", "OK");
                }
            }
            else
                await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
        }
        /// <summary>
        /// Builds an image source that caches the picture for seven days; a null or malformed URL
        /// makes the Uri constructor throw, which clears the image and shows an alert.
        /// </summary>
        private async Task LoadImFromURL(string url)
        {
            try
            {
                System.Uri uri = new(url);
                PathToImageDetail = new Microsoft.Maui.Controls.UriImageSource
                {
                    Uri = uri,
                    CachingEnabled = true,
                    CacheValidity = TimeSpan.FromDays(7)
                };
            }
            catch (Exception)
            {
                PathToImageDetail = null;
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement de l'image de la structure.", "OK");
            }
        }
        /// <summary>
        /// Copies the selected item's fields into the bound detail properties by its runtime type,
        /// loads its image, then shows the popup and waits for it to close. Properties a type does
        /// not set keep values from earlier selections.
        /// </summary>
        private async void ShowDetailsOfSelectedStructure()
        {
            if (IsBusy)
                return;
            if (SelectedStructInSearch != null)
            {
                IsBusy = true;
                if (SelectedStructInSearch is SurfaceGet)
                {
                    var surfa = (SurfaceGet)SelectedStructInSearch;
                    NomField = surfa.Nom;
                    DescripField = surfa.Description;
                    SelectedTypeIndex2 = 3;
                    // Ids outside 1 to 5 leave SelectedSurface as an earlier selection set it.
                    switch (surfa.IdTypeSurface)
                    {
                        case 1: SelectedSurface = "Terrain de football"; break;
                        case 2: SelectedSurface = "Terrain de volleyball"; break;
                        case 3: SelectedSurface = "Terrain de handball"; break;
                        case 4: SelectedSurface = "Terrain de basketball"; break;
                        case 5: SelectedSurface = "Terrain de tennis"; break;
                    }
                    await LoadImFromURL(surfa.ImURL);
                }
                else if (SelectedStructInSearch is SalleGet)
                {
                    var sal = (SalleGet)SelectedStructInSearch;
                    NomField = sal.Nom;
                    SelectedProprio = sal.Proprio;
                    DescripField = sal.Description;
                    // The tag "n/a" marks an ordinary room (index 1, capacity in Contenance); any
                    // other tag is a special room type (index 2, tag and capacity in Contenance2).
                    if (sal.Tag != "n/a")
                    {
                        SelectedTypeIndex2 = 2;
                        SelectedTypeSalle = sal.Tag;
                        Contenance2 = sal.Contenance.ToString();
                    }
                    else
                    {
                        SelectedTypeIndex2 = 1;
                        Contenance = sal.Contenance.ToString();
                    }
                    await LoadImFromURL(sal.ImURL);
                }
                else if (SelectedStructInSearch is InfrastructureGet)
                {
                    var inf = (InfrastructureGet)SelectedStructInSearch;
                    NomField = inf.Nom;
                    DescripField = inf.Description;
                    SelectedTypeIndex2 = 0;
                    // Expects DateCreationEcole to begin as YYYY-MM-DD: characters 0-3 give the
                    // year, 5-6 the month and 8-9 the day, so "YYYY-MM-DDT..." becomes
                    // "DD/MM/YYYY". A string shorter than 10 characters makes the slicing or
                    // Remove throw.
                    string year = inf.DateCreationEcole[..4];
                    string month = inf.DateCreationEcole[5..].Remove(2);
                    string day = inf.DateCreationEcole[8..].Remove(2);
                    DateCreationString = $"{day}/{month}/{year}";
                    NomDirigeant = inf.NomDirigeant;
                    await LoadImFromURL(inf.ImURL);
                }
                try
                {
                    // IsBusy is cleared before the popup opens because ShowPopupAsync returns only
                    // when the popup closes; while it is open, GotoSolliPage can still run and
                    // pass its IsBusy check.
                    Detail = new(this);
                    IsBusy = false;
                    await Shell.Current.ShowPopupAsync(Detail);
                }
                catch (Exception e)
                {
                    ExceptionsHandler.LogException(e);
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'affichage des détails de la structure.", "OK");
                }
                IsBusy = false;
                // Cleared only after the popup has closed, so GotoSolliPage, run while the popup
                // is open, still finds the selection.
                SelectedStructInSearch = null;
            }
        }

    }
}
