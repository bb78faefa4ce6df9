/*
 * Backs a searchable list of campus structures (schools and faculties, rooms, special rooms and
 * sports surfaces) fetched through SupaDataBase from the injected Supabase client, plus a detail
 * popup for the tapped entry. Search filters by the query text and optionally by type, while
 * SearchResultsDependingOnSelectedType loads every structure of the chosen type. Both replace
 * Structures on the main thread and update NumberOfSearchResults. Selecting an entry runs
 * ShowDetailsOfSelectedStructure, which fills the detail fields and shows DetailStructureInList.
 * IsBusy is the shared guard that makes a second command return while one is running.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Handlers;
using GeoCampus.Models;
using GeoCampus.Services;
using GeoCampus.Views;
using Microsoft.Maui.ApplicationModel;
using Supabase;

namespace GeoCampus.ViewModels;

public partial class ListeInfraViewModel : BaseViewModel
{
    #region propriétés

    //champ de recherche
    [ObservableProperty]
    private string query = string.Empty;

    /// <summary>
    /// Type of the structure shown in the detail popup, in the order of TypesInfra: 0
    /// school/faculty, 1 room, 2 special room, 3 surface.
    /// </summary>
    [ObservableProperty]
    private int selectedTypeIndex2;

    [ObservableProperty]
    private int selectedProprioIndex;

    //types d'infra de recherche
    [ObservableProperty]
    private int selectedTypeIndex = -1;

    /// <summary>
    /// Count of the current results; Search sets it to 0 for an empty query without clearing
    /// Structures.
    /// </summary>
    [ObservableProperty]
    private int numberOfSearchResults;

    /// <summary>
    /// Holds a mix of SurfaceGet, SalleGet and InfrastructureGet items, so it is typed as object.
    /// Each query replaces the whole collection rather than editing it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<object> structures;

    /// <summary>
    /// Switched to None while a type load runs and back to Single afterwards, so nothing in the
    /// list can be selected during loading.
    /// </summary>
    [ObservableProperty]
    private SelectionMode selectionMode = SelectionMode.Single;

    /// <summary>
    /// Set from the list selection and read by ShowDetailsOfSelectedStructure, whose type tests on
    /// it decide which detail fields are filled.
    /// </summary>
    [ObservableProperty]
    private object? selectedStructInSearch;

    /// <summary>
    /// SelectedTypeIndex is a position in this list, and -1 means no type chosen. For example,
    /// index 3 ("Surface") makes the searches call GetSurfaces.
    /// </summary>
    public List<string> TypesInfra { get; set; }

    [ObservableProperty]
    private string nomField = string.Empty;

    [ObservableProperty]
    private string descripField = string.Empty;

    [ObservableProperty]
    private string dateCreationString = string.Empty;

    [ObservableProperty]
    private string nomDirigeant = string.Empty;

    /// <summary>
    /// Set by LoadImFromURL; null when the URL could not be parsed.
    /// </summary>
    [ObservableProperty]
    private ImageSource? pathToImageDetail;

    /// <summary>
    /// Capacity text for an ordinary room; Contenance2 holds the same value for a special room, so
    /// each detail layout has its own field.
    /// </summary>
    [ObservableProperty]
    private string contenance = string.Empty;

    [ObservableProperty]
    private string contenance2 = string.Empty;

    [ObservableProperty]
    private string selectedType = string.Empty;

    [ObservableProperty]
    private string selectedProprio = string.Empty;

    [ObservableProperty]
    private string selectedTypeSalle = string.Empty;

    [ObservableProperty]
    private string selectedSurface = string.Empty;

    //commandes

    public ICommand CommandShowDetails { get; set; }
    public ICommand CommandSearch { get; private set; }
    public ICommand CommandClearSearchResults { get; private set; }
    public ICommand CommandSearchResultsDependingOnSelectedType { get; private set; }
    #endregion

    #region popup et client
    /// <summary>
    /// Recreated on every detail request and given this view model.
    /// </summary>
    private DetailStructureInList Detail;

    /// <summary>
    /// Shared by every SupaDataBase instance that the commands create per call.
    /// </summary>
    private Client SupaClient { get; set; }

    #endregion

    public ListeInfraViewModel(Client client)
    {
        SupaClient = client; 
        // The entry order matters: the switch statements map indices 0 to 4 to GetInfras,
        // GetSalles, GetSallesParti, GetSurfaces and GetStructures in this order.
        TypesInfra = new List<string>()
        {
            "Ecole / Faculté / Administration",
            "Salle",
            "Salle particulière",
            "Surface",
            "(Toutes)"
        };

        CommandShowDetails = new RelayCommand(ShowDetailsOfSelectedStructure);
        CommandSearch = new RelayCommand(Search);
        CommandClearSearchResults = new RelayCommand(ClearSearchResults);
        CommandSearchResultsDependingOnSelectedType = new RelayCommand(SearchResultsDependingOnSelectedType);
    }

    /// <summary>
    /// Only empties the list when both the query is blank and no type is chosen, so clearing the
    /// text while a type is selected keeps the typed results.
    /// </summary>
    private void ClearSearchResults()
    {
        if (string.IsNullOrWhiteSpace(Query) && SelectedTypeIndex == -1)
        {
            if (Structures is not null && Structures.Count > 0)
            {
                Structures.Clear();
                NumberOfSearchResults = 0;
            }
        }
    }

    /// <summary>
    /// Ignores Query and loads every structure of the selected type.
    /// </summary>
    private async void SearchResultsDependingOnSelectedType()
    {
        if (IsBusy) return;

        // The connectivity check happens before any query. When offline, only an alert is shown
        // and Structures keeps its previous content.
        SupaDataBase supaDataBase = new(SupaClient);

        if (supaDataBase.CheckInternet())
        {
            // The lambda is only queued on the main thread, so this method returns before any
            // query runs; the try that catches a failed query therefore sits inside the lambda.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // IsBusy is raised only once the lambda starts running on the main thread, not
                    // when the command is invoked.
                    IsBusy = true;
                    SelectionMode = SelectionMode.None;
                    switch (SelectedTypeIndex)
                    {
                        case 0:
                            {
                                Structures = await supaDataBase.GetInfras();
                            }
                            break;
                        case 1:
                            {
                                Structures = await supaDataBase.GetSalles();
                            }
                            break;
                        case 2:
                            {
                                Structures = await supaDataBase.GetSallesParti();
                            }
                            break;
                        case 3:
                            {
                                Structures = await supaDataBase.GetSurfaces();
                            }
                            break;
                        case 4:
                            {
                                Structures = await supaDataBase.GetStructures();
                            }
                            break;

                    }

                    // Structures is null until a first query succeeds, so this throws, and the
                    // catch reports it, if the switch matched no case on the first run.
                    NumberOfSearchResults = Structures.Count;
                    IsBusy = false;
                    SelectionMode = SelectionMode.Single;
                }
                catch (Exception)
                {
                    IsBusy = false;
                    SelectionMode = SelectionMode.Single;
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de votre recherche.", "OK");
                }
            });
        }
        else
        {
            await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
        }
        
    }

    /// <summary>
    /// Filters by Query. With no type selected it searches every kind through GetStructures;
    /// otherwise it uses the query overload matching SelectedTypeIndex.
    /// </summary>
    private async void Search()
    {
        if (IsBusy) return;

        SupaDataBase supaDataBase = new(SupaClient);

        if (supaDataBase.CheckInternet())
        {
            try
            {
                // Only an exactly empty string takes the hiding branch, so a query of spaces is
                // still sent to the database.
                if (Query != string.Empty)
                {
                    // A value of -1 means no type is selected; this gives the same call as index
                    // 4, "(Toutes)".
                    if (SelectedTypeIndex == -1)
                    {
                        // As above, the outer try/catch does not cover awaits inside this queued
                        // lambda, so the lambda catches its own errors.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                                IsBusy = true;

                                Structures = await supaDataBase.GetStructures(Query);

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
                                    case 0:
                                    {
                                        Structures = await supaDataBase.GetInfras(Query);
                                    }
                                    break;
                                    case 1:
                                    {
                                        Structures = await supaDataBase.GetSalles(Query);
                                    }
                                    break;
                                    case 2:
                                    {
                                        Structures = await supaDataBase.GetSallesParti(Query);
                                    }
                                    break;
                                    case 3:
                                    {
                                        Structures = await supaDataBase.GetSurfaces(Query);
                                    }
                                    break;
                                    case 4:
                                    {
                                        Structures = await supaDataBase.GetStructures(Query);
                                    }
                                    break;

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
                    //on cache la liste des résultats
                    NumberOfSearchResults = 0;
                }
            }
            catch (Exception)
            {
                // Reached only by exceptions thrown before the lambda is queued, since query
                // errors are caught inside the lambdas.
                IsBusy = false;
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de votre recherche.", "OK");
            }
        }
        else
        {
            await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
        }

    }

    /// <summary>
    /// Builds a URI-based image source without downloading anything here. The image is cached for
    /// seven days. A null or malformed URL makes the Uri constructor throw, which clears the image
    /// and shows an alert.
    /// </summary>
    private async Task LoadImFromURL(string url)
    {
        try
        {
            var uri = new Uri(url);
            PathToImageDetail = new UriImageSource { Uri = uri, CachingEnabled = true, CacheValidity = TimeSpan.FromDays(7) };
        }
        catch (Exception)
        {
            PathToImageDetail = null;
            await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement de l'image de la structure.", "OK");
        }
    }

    /// <summary>
    /// Copies the selected item's data into the detail properties, shows the popup and waits until
    /// it closes. IsBusy stays true for the whole time, so other commands return early.
    /// </summary>
    private async void ShowDetailsOfSelectedStructure()
    {
        if (IsBusy)
            return;
        if (SelectedStructInSearch is not null)
        {
            IsBusy = true;
            await Task.Delay(500);
            // Only one of the three type branches runs. An item of any other type fills nothing,
            // but the popup is still shown.
            if (SelectedStructInSearch is SurfaceGet detailStructSurface)
            {
                NomField = detailStructSurface.Nom;
                DescripField = detailStructSurface.Description;
                SelectedTypeIndex2 = 3;

                // The type id counts from 1. For example, IdTypeSurface 3 gives case 2, handball.
                // Ids outside 1 to 5 match no case and leave the previous SelectedSurface in
                // place.
                switch (detailStructSurface.IdTypeSurface - 1)
                {
                    case 0:
                        SelectedSurface = "Terrain de football";
                        break;
                    case 1:
                        SelectedSurface = "Terrain de volleyball";
                        break;
                    case 2:
                        SelectedSurface = "Terrain de handball";
                        break;
                    case 3:
                        SelectedSurface = "Terrain de basketball";
                        break;
                    case 4:
                        SelectedSurface = "Terrain de tennis";
                        break;
                }

                await LoadImFromURL(detailStructSurface.ImURL);
            }
            else if (SelectedStructInSearch is SalleGet detailStructSalle)
            {
                NomField = detailStructSalle.Nom;
                SelectedProprio = detailStructSalle.Proprio;
                DescripField = detailStructSalle.Description;
                // A Tag of "n/a" marks an ordinary room (index 1, Contenance). Any other tag is a
                // special room whose tag becomes its room type (index 2, Contenance2).
                if (detailStructSalle.Tag != "n/a")
                {
                    SelectedTypeIndex2 = 2;
                    SelectedTypeSalle = detailStructSalle.Tag;
                    Contenance2 = detailStructSalle.Contenance.ToString()!;
                }
                else
                {
                    SelectedTypeIndex2 = 1;
                    Contenance = detailStructSalle.Contenance.ToString()!;
                }

                await LoadImFromURL(detailStructSalle.ImURL);
            }
            else if (SelectedStructInSearch is InfrastructureGet detailStructInfra)
            {
                NomField = detailStructInfra.Nom;
                DescripField = detailStructInfra.Description;
                SelectedTypeIndex2 = 0;

                // Splits a year-month-day string by position. For "2004-09-15", Remove(4) keeps
                // "2004", the month step drops 5 characters and keeps "09", and the day step drops
                // 8 and keeps "15", giving "15/09/2004". The string needs at least ten characters;
                // anything after the day, such as a time, is dropped.
                var year = detailStructInfra.DateCreationEcole.Remove(4);
                var month = detailStructInfra.DateCreationEcole.Remove(0, 5).Remove(2);
                var day = detailStructInfra.DateCreationEcole.Remove(0, 8).Remove(2);

                DateCreationString = $"{day}/{month}/{year}";
                NomDirigeant = detailStructInfra.NomDirigeant;

                await LoadImFromURL(detailStructInfra.ImURL);
            }

            
            try
            {
                // The popup receives this view model, which holds the fields filled above.
                Detail = new DetailStructureInList(this);
                await Shell.Current.ShowPopupAsync(Detail);
            }
            catch (Exception e)
            {
                // The error is logged before the alert, which shows the full exception text.
                ExceptionsHandler.LogException(e);
                await Shell.Current.DisplayAlert("Erreur", $"Une erreur s'est produite lors de l'affichage des détails de la structure : \n{e}.", "OK");
            }

            // Runs after the popup closes or fails. It releases the busy guard and clears the
            // selection, so a later tap on the same entry selects it again.
            IsBusy = false;
            SelectedStructInSearch = null;
        }
    }
}
