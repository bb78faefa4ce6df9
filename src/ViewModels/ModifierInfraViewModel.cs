/*
 * Lets the user search stored campus structures (schools or administrations, rooms, special rooms
 * and surfaces), load one into the form, then edit or delete it. CommandSearch fills Structures
 * from Query. The view sets SelectedStructInSearch and runs CommandFillInfos, which copies that
 * record into the bound fields and fetches its position and photo rows. CommandModifier checks the
 * form, compares it with the stored data through PhotoNotChanged, PositionGeoNotChanged and
 * ThereWereNotChanges, and sends up to three separate updates before ResetFields.
 * SelectedTypeIndex picks the branch everywhere: 0 Infrastructure, 1 ordinary Salle, 2 special
 * Salle, 3 Surface. CommandLoadLists must fill Proprietaires before a room is loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Models;
using GeoCampus.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Supabase;

namespace GeoCampus.ViewModels
{
    public partial class ModifierInfraViewModel : BaseViewModel
    {
        //--------------Champs--------------:
        [ObservableProperty]
        private string pathToImage = "defaultinfraim.png";
        /// <summary>
        /// The image shown in the form: a cached UriImageSource when loaded from the stored URL, a
        /// file source after picking, and null after ResetFields.
        /// </summary>
        [ObservableProperty]
        private ImageSource pathToImageModif;

        /// <summary>
        /// Saved upper-cased by CommandModif, so a mixed-case entry is compared as typed but stored
        /// in capitals.
        /// </summary>
        [ObservableProperty]
        private string nomField = string.Empty;
        [ObservableProperty]
        private string descripField = string.Empty;

        /// <summary>
        /// 1 January 1900 means no date chosen; CannotEnreOrModif refuses to save a type 0
        /// structure that still has it, and ResetFields puts it back.
        /// </summary>
        [ObservableProperty]
        private DateTime dateCreationEcole = new DateTime(1900, 1, 1);
        [ObservableProperty]
        private string nomDirigeant = string.Empty;

        /// <summary>
        /// Capacity text for an ordinary room (type index 1); it must parse as a whole number
        /// before it is saved with int.Parse.
        /// </summary>
        [ObservableProperty]
        private string contenance = string.Empty;
        /// <summary>
        /// Capacity text for a special room (type index 2), kept apart from Contenance so the two
        /// room kinds never share a value.
        /// </summary>
        [ObservableProperty]
        private string contenance2 = string.Empty;

        /// <summary>
        /// Coordinates are kept as text for binding and read back with double.Parse in the current
        /// culture, both when checking the form and when saving.
        /// </summary>
        [ObservableProperty]
        private string latitude = string.Empty;
        [ObservableProperty]
        private string longitude = string.Empty;

        /// <summary>
        /// Text of the chosen type, used only to fill the "cette {SelectedType}" part of the alert
        /// messages.
        /// </summary>
        [ObservableProperty]
        private string selectedType = string.Empty;

        /// <summary>
        /// Compared with and written to Salle.Proprio; it is the owner text, while
        /// SelectedProprioIndex is its position in Proprietaires.
        /// </summary>
        [ObservableProperty]
        private string selectedProprio = string.Empty;

        /// <summary>
        /// Written into Salle.Tag when a special room is saved, and compared with the stored Tag to
        /// detect a change.
        /// </summary>
        [ObservableProperty]
        private string selectedTypeSalle = string.Empty;

        [ObservableProperty]
        private string selectedSurface = string.Empty;

        /// <summary>
        /// Index into TypesInfra, with -1 for nothing chosen; 0 Infrastructure, 1 ordinary room, 2
        /// special room, 3 surface. Every validation, comparison and save branch is chosen by it.
        /// </summary>
        [ObservableProperty]
        private int selectedTypeIndex = -1;

        /// <summary>
        /// Position of the owner in Proprietaires, or -1 when none is chosen; -1 blocks saving a
        /// room.
        /// </summary>
        [ObservableProperty]
        private int selectedProprioIndex = -1;

        /// <summary>
        /// Index into TypesDeSalle, set from the room Tag by FillInfos; -1 blocks saving a special
        /// room.
        /// </summary>
        [ObservableProperty]
        private int selectedTypeSalleIndex = -1;

        /// <summary>
        /// Zero-based surface type: the stored IdTypeSurface minus one. For example IdTypeSurface 3
        /// shows as index 2 and is saved back as 2 + 1 = 3.
        /// </summary>
        [ObservableProperty]
        private int selectedSurfaceIndex = -1;

        /// <summary>
        /// Count of Structures after the last search, reset to 0 when the results are cleared.
        /// </summary>
        [ObservableProperty]
        private int numberOfSearchResults = 0;

        [ObservableProperty]
        private string query = string.Empty;

        /// <summary>
        /// Holds mixed model objects (Infrastructure, Salle, Surface), hence object. Search
        /// replaces the whole collection; ClearSearchResults and FillInfos empty it in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<object> structures;

        /// <summary>
        /// The record being edited. Its runtime type picks the branch in FillInfos, and
        /// CommandModif changes its properties in place before sending it. ResetFields does not
        /// clear it.
        /// </summary>
        [ObservableProperty]
        private object selectedStructInSearch;

        /// <summary>
        /// True while LoadImFromURL builds the image source.
        /// </summary>
        [ObservableProperty]
        private bool imIsLoading;

        /// <summary>
        /// Progress flags for the view: IsModifying during saves, IsDeleting during deletion,
        /// IsSearching during a search.
        /// </summary>
        [ObservableProperty]
        private bool isModifying;

        [ObservableProperty]
        private bool isDeleting;

        [ObservableProperty]
        private bool isSearching;

        /// <summary>
        /// The order of this list defines the SelectedTypeIndex values 0 to 3. Reordering it would
        /// send every branch in this class to the wrong structure type.
        /// </summary>
        public List<string> TypesInfra { get; set; }

        /// <summary>
        /// Filled by LoadLists; SelectedSurfaceIndex points into it.
        /// </summary>
        [ObservableProperty]
        public List<string> typesDeSurface;

        /// <summary>
        /// Filled by LoadLists; FillInfos searches it to find the owner index of a room.
        /// </summary>
        [ObservableProperty]
        public List<string> proprietaires;

        /// <summary>
        /// The order must match the Tag switch in FillInfos, which maps each tag to its index 0 to
        /// 3.
        /// </summary>
        public List<string> TypesDeSalle { get; set; }

        //--------------Commandes--------------:
        public ICommand CommandImageTap { private set; get; }
        public ICommand CommandModifier { private set; get; }
        public ICommand CommandSupprimer { private set; get; }
        public ICommand CommandFillInfos { set; get; }
        public ICommand CommandSearch { private set; get; }
        public ICommand CommandClearSearchResults { private set; get; }
        public ICommand CommandLoadLists { private set; get; }

        /// <summary>
        /// The shared client; each command wraps it in its own new SupaDataBase.
        /// </summary>
        private Client SupaClient { set; get; }

        /// <summary>
        /// Only the two fixed lists are built here; owners and surface types come later through
        /// CommandLoadLists. RelayCommand does not await the async void methods it wraps, so those
        /// methods guard themselves with IsBusy.
        /// </summary>
        public ModifierInfraViewModel(Client client)
        {
            SupaClient = client;

            TypesInfra = new List<string>()
            {
                "Ecole / Faculté / Administration", "Salle", "Salle particulière", "Surface"
            };

            TypesDeSalle = new List<string>()
            {
                "Bibliothèque", "Laboratoire", "Salle de réunion", "Cantine"
            };

            CommandImageTap = new RelayCommand(CommandImageChoosing);
            CommandModifier = new RelayCommand(CommandModif);
            CommandFillInfos = new RelayCommand(FillInfos);
            CommandSearch = new RelayCommand(Search);
            CommandClearSearchResults = new RelayCommand(ClearSearchResults);
            CommandSupprimer = new RelayCommand(CommandSup);
            CommandLoadLists = new RelayCommand(LoadLists);
        }

        /// <summary>
        /// Fetches owners and surface types once. A later call returns early when both lists exist
        /// and at least one holds items. On the first call both are null, so both get fetched, one
        /// after the other.
        /// </summary>
        private async void LoadLists()
        {
            if ((Proprietaires != null && TypesDeSurface != null))
            {
                 if (Proprietaires.Count != 0 || TypesDeSurface.Count != 0)
                    return;
            }

            IsBusy = true;
            var supa = new SupaDataBase(SupaClient);
            Proprietaires = await supa.GetProprios();
            TypesDeSurface = await supa.GetTypeSurface();
            IsBusy = false;
        }

        /// <summary>
        /// Empties the results only once the search text is blank, for example after the user
        /// erases the box; with text still present the list stays.
        /// </summary>
        private void ClearSearchResults()
        {
            if(string.IsNullOrWhiteSpace(Query) && Structures != null && Structures.Count > 0)
            {
                Structures.Clear();
                NumberOfSearchResults = 0;
            }
        }

        /// <summary>
        /// Does nothing while IsBusy, for example during FillInfos or a save. Checks connectivity
        /// before querying. An empty query only resets the counter and leaves the previous
        /// Structures in place.
        /// </summary>
        private async void Search()
        {
            if(IsBusy)
                return;
            var supa = new SupaDataBase(SupaClient);
            if (supa.CheckInternet())
            {
                if(Query != string.Empty)
                {
                    // The search runs on the main thread so the bound collection and counters
                    // change on the UI thread; IsBusy is not set, so repeated taps can start
                    // overlapping searches. A failed query only ends the search.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            IsSearching = true;
                            // The returned collection replaces Structures, so the view rebinds to
                            // a new list rather than an updated one.
                            Structures = await supa.GetStructures(Query);
                            NumberOfSearchResults = Structures.Count;
                            IsSearching = false;
                        }
                        catch (Exception)
                        {
                            IsSearching = false;
                        }
                    });                    
                }
                else
                {
                    NumberOfSearchResults = 0;
                }
            }
            else
            {
                // Offline case: no query is sent and the current results are kept.
                await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
            }
        }

        /// <summary>
        /// A capacity counts as non-integer unless it reads as a whole number, so "12.5", "12,5"
        /// or letters are refused before int.Parse.
        /// </summary>
        private bool IsNotWholeNumber(string value)
        {
            // int.TryParse uses the current culture and its default integer style, which allows
            // surrounding spaces and a leading sign, so " 40 " and "-3" both count as whole
            // numbers.
            if(!int.TryParse(value, out _))
                return true;
            return false;
        }

        /// <summary>
        /// Shows the stored photo from its URL, cached for seven days, and keeps only the file name
        /// in PathToImage. PhotoNotChanged later compares that name with the one in the stored URL.
        /// If the string is null or not a valid absolute URI, new Uri throws; the catch clears the
        /// image and shows an alert.
        /// </summary>
        private async Task LoadImFromURL(string url)
        {
            ImIsLoading = true;
            try
            {
                Uri uri = new Uri(url);

                PathToImageModif = new UriImageSource
                {
                    Uri = uri,
                CachingEnabled = true,
                CacheValidity = TimeSpan.FromDays(7),
                };

                // For example, a URL ending in "/photos/abc.png" leaves "abc.png" in PathToImage.
                PathToImage = Path.GetFileName(uri.LocalPath);
            }
            catch (Exception)
            {
                PathToImageModif = null;
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement de l'image de la structure.", "OK");
            }
            // Reached on both the success and the error path, so the loading flag never stays on
            // after a bad URL.
            ImIsLoading = false;
        }

        /// <summary>
        /// Copies the chosen search result into the form fields, sets the type picker, and fetches
        /// the position and photo rows by their ids. It then clears the search so the result list
        /// closes. An object of none of the three types changes no field but still clears the
        /// search. IsBusy stays true for the whole sequence, so Search and a second fill are
        /// ignored until it ends.
        /// </summary>
        private async void FillInfos()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            var supa = new SupaDataBase(SupaClient);

            if (SelectedStructInSearch is Surface)
            {
                var structInSearch = (Surface)SelectedStructInSearch;
                NomField = structInSearch.Nom;
                DescripField = structInSearch.Description;
                SelectedTypeIndex = 3;
                // For example, IdTypeSurface 1 selects index 0.
                SelectedSurfaceIndex = structInSearch.IdTypeSurface - 1;

                PositionGeo tmpPos = await supa.GetPositionGeo(structInSearch.IdPositionGeo);
                PhotoDestination photo = await supa.GetPhotoDestinatioon(structInSearch.IdPhotoDestination);
                // Written with the current culture, as double.Parse later reads them, so unchanged
                // coordinates parse back to the stored values.
                Latitude = tmpPos.Latitude.ToString();
                Longitude = tmpPos.Longitude.ToString();
                await LoadImFromURL(photo.CheminVersDestination);
            }
            else if (SelectedStructInSearch is Salle)
            {
                var structInSearch = (Salle)SelectedStructInSearch;
                NomField = structInSearch.Nom;
                DescripField = structInSearch.Description;
                // A Tag other than "n/a" marks a special room and puts its capacity in Contenance2;
                // an ordinary room uses Contenance.
                if (structInSearch.Tag != "n/a") // si la salle est particulière
                {
                    SelectedTypeIndex = 2;
                    // A tag not listed here leaves SelectedTypeSalleIndex as it was.
                    switch (structInSearch.Tag)
                    {
                        case "Bibliothèque":
                            SelectedTypeSalleIndex = 0; break;
                        case "Laboratoire":
                            SelectedTypeSalleIndex = 1; break;
                        case "Salle de réunion":
                            SelectedTypeSalleIndex = 2; break;
                        case "Cantine":
                            SelectedTypeSalleIndex = 3; break;
                    }
                    Contenance2 = structInSearch.Contenance.ToString();
                }
                else // sinon
                {
                    SelectedTypeIndex = 1;
                    Contenance = structInSearch.Contenance.ToString();
                }
                // Linear search for the owner. If it is absent the index keeps its previous value.
                // The loop throws when Proprietaires is still null, that is, when CommandLoadLists
                // has not run.
                int index = 0;
                foreach (var proprio in Proprietaires)
                {
                    if (proprio == structInSearch.Proprio)
                    {
                        SelectedProprioIndex = index; break;
                    }
                    index += 1;
                }
                PositionGeo tmpPos = await supa.GetPositionGeo(structInSearch.IdPositionGeo);
                PhotoDestination photo = await supa.GetPhotoDestinatioon(structInSearch.IdPhotoDestination);
                Latitude = tmpPos.Latitude.ToString();
                Longitude = tmpPos.Longitude.ToString();
                await LoadImFromURL(photo.CheminVersDestination);
            }
            else if (SelectedStructInSearch is Infrastructure)
            {
                var structInSearch = (Infrastructure)SelectedStructInSearch;
                NomField = structInSearch.Nom;
                DescripField = structInSearch.Description;
                SelectedTypeIndex = 0;
                // Expects the stored text to start "yyyy-MM-dd". For "2001-09-15T00:00:00Z":
                // Remove(4) gives "2001", Remove(0,5).Remove(2) gives "09", and
                // Remove(0,8).Remove(2) gives "15". A shorter string throws
                // ArgumentOutOfRangeException.
                string year = structInSearch.DateCreationEcole.Remove(4);
                string month = structInSearch.DateCreationEcole.Remove(0, 5).Remove(2);
                string day = structInSearch.DateCreationEcole.Remove(0, 8).Remove(2);
                DateCreationEcole = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
                NomDirigeant = structInSearch.NomDirigeant;

                PositionGeo tmpPos = await supa.GetPositionGeo(structInSearch.IdPositionGeo);
                PhotoDestination photo = await supa.GetPhotoDestinatioon(structInSearch.IdPhotoDestination);
                Latitude = tmpPos.Latitude.ToString();
                Longitude = tmpPos.Longitude.ToString();
                await LoadImFromURL(photo.CheminVersDestination);
            }

            // Emptying the query and results closes the search list once the form holds the
            // record.
            Structures.Clear();
            NumberOfSearchResults = 0;
            Query = string.Empty;
            IsBusy = false;
        }

        /// <summary>
        /// Returns true when the form must not be saved. Each type index requires its own set of
        /// fields, and any index outside 0 to 3, including -1 for no choice, also blocks saving.
        /// </summary>
        private bool CannotEnreOrModif()
        {
            // Coordinates that do not read as numbers block saving like missing ones.
            if (!double.TryParse(Latitude, out _) || !double.TryParse(Longitude, out _))
                return true;
            if (SelectedTypeIndex == 0)
            {
                // School or administration: the director name and a date other than the 1900
                // placeholder are required on top of the common fields.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) 
                    || string.IsNullOrEmpty(Latitude) || string.IsNullOrEmpty(Longitude) 
                    || string.IsNullOrEmpty(NomDirigeant) || (DateCreationEcole == new DateTime(1900, 1, 1));
            }
            else if (SelectedTypeIndex == 1)
            {
                // Ordinary room: a capacity such as "12.5" fails IsNotWholeNumber and blocks
                // saving, as does a missing owner.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) 
                    || string.IsNullOrEmpty(Latitude) || string.IsNullOrEmpty(Longitude) 
                    || string.IsNullOrEmpty(Contenance) || IsNotWholeNumber(Contenance) || (SelectedProprioIndex == -1);
            }
            else if (SelectedTypeIndex == 2)
            {
                // Special room: it also needs a room kind from TypesDeSalle.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) 
                    || string.IsNullOrEmpty(Latitude) || string.IsNullOrEmpty(Longitude) 
                    || string.IsNullOrEmpty(Contenance2) || IsNotWholeNumber(Contenance2) 
                    || (SelectedProprioIndex == -1) || (SelectedTypeSalleIndex == -1);
            }
            else if (SelectedTypeIndex == 3)
            {
                // Surface: only a surface type is required on top of the common fields.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) 
                    || string.IsNullOrEmpty(Latitude) || string.IsNullOrEmpty(Longitude) 
                    || (SelectedSurfaceIndex == -1);
            }
            return true;
        }

        /// <summary>
        /// Returns every form field to its starting value after a save or a delete.
        /// SelectedStructInSearch, Structures and Query are left as they are.
        /// </summary>
        private void ResetFields()
        {
            PathToImage = "defaultinfraim.png";
            PathToImageModif = null;
            NomField = string.Empty;
            DescripField = string.Empty;

            DateCreationEcole = new DateTime(1900, 1, 1);
            NomDirigeant = string.Empty;

            Contenance = string.Empty;
            Contenance2 = string.Empty;

            Latitude = string.Empty;
            Longitude = string.Empty;

            SelectedType = string.Empty;

            SelectedProprio = string.Empty;

            SelectedTypeSalle = string.Empty;

            SelectedSurface = string.Empty;

            SelectedTypeIndex = -1;

            SelectedProprioIndex = -1;

            SelectedTypeSalleIndex = -1;

            SelectedSurfaceIndex = -1;
        }

        /// <summary>
        /// Fetches the stored photo row and compares the file name in its URL with PathToImage.
        /// After FillInfos the two match. A picked file stores a full local path, so it counts as a
        /// change even when the file name is the same. An index outside 0 to 3 reports no change.
        /// </summary>
        private async Task<bool> PhotoNotChanged()
        {
            var supa = new SupaDataBase(SupaClient);
            
            // The casts assume SelectedStructInSearch matches the type index; CommandModif refuses
            // a type picker changed to another kind of structure before this runs.
            if(SelectedTypeIndex == 0)
            {
                var tmp = (Infrastructure)SelectedStructInSearch;
                var photo = await supa.GetPhotoDestinatioon(tmp.IdPhotoDestination);
                Uri uri = new Uri(photo.CheminVersDestination);
                var path = Path.GetFileName(uri.LocalPath);
                return path == this.PathToImage;
            }
            else if(SelectedTypeIndex == 1) 
            {
                var tmp = (Salle)SelectedStructInSearch;
                var photo = await supa.GetPhotoDestinatioon(tmp.IdPhotoDestination);
                Uri uri = new Uri(photo.CheminVersDestination);
                var path = Path.GetFileName(uri.LocalPath);
                return path == this.PathToImage;
            }
            else if (SelectedTypeIndex == 2)
            {
                var tmp = (Salle)SelectedStructInSearch;
                var photo = await supa.GetPhotoDestinatioon(tmp.IdPhotoDestination);
                Uri uri = new Uri(photo.CheminVersDestination);
                var path = Path.GetFileName(uri.LocalPath);
                return path == this.PathToImage;
            }
            else if (SelectedTypeIndex == 3)
            {
                var tmp = (Surface)SelectedStructInSearch;
                var photo = await supa.GetPhotoDestinatioon(tmp.IdPhotoDestination);
                Uri uri = new Uri(photo.CheminVersDestination);
                var path = Path.GetFileName(uri.LocalPath);
                return path == this.PathToImage;
            }

            return true;
        }

        /// <summary>
        /// Fetches the stored position and compares it with exact double equality to the parsed
        /// form text. That works because FillInfos wrote the text from the same doubles. For
        /// example, stored 48.5 shows as "48.5" and parses back to 48.5. An index outside 0 to 3
        /// reports no change.
        /// </summary>
        private async Task<bool> PositionGeoNotChanged()
        {
            var supa = new SupaDataBase(SupaClient);
            if (SelectedTypeIndex == 0)
            {
                var tmp = (Infrastructure)SelectedStructInSearch;
                var tmpPos = await supa.GetPositionGeo(tmp.IdPositionGeo);
                return (tmpPos.Latitude == double.Parse(this.Latitude)) && (tmpPos.Longitude == double.Parse(this.Longitude));
            }
            else if (SelectedTypeIndex == 1)
            {
                var tmp = (Salle)SelectedStructInSearch;
                var tmpPos = await supa.GetPositionGeo(tmp.IdPositionGeo);
                return (tmpPos.Latitude == double.Parse(this.Latitude)) && (tmpPos.Longitude == double.Parse(this.Longitude));
            }
            else if (SelectedTypeIndex == 2)
            {
                var tmp = (Salle)SelectedStructInSearch;
                var tmpPos = await supa.GetPositionGeo(tmp.IdPositionGeo);
                return (tmpPos.Latitude == double.Parse(this.Latitude)) && (tmpPos.Longitude == double.Parse(this.Longitude));
            }
            else if (SelectedTypeIndex == 3)
            {
                var tmp = (Surface)SelectedStructInSearch;
                var tmpPos = await supa.GetPositionGeo(tmp.IdPositionGeo);
                return (tmpPos.Latitude == double.Parse(this.Latitude)) && (tmpPos.Longitude == double.Parse(this.Longitude));
            }
            return true;
        }

        /// <summary>
        /// Compares the form with the record held in memory, with no fetch. CommandModif calls it
        /// twice: once before the confirmation, and again after position and photo are saved to
        /// decide whether the record itself needs an update.
        /// </summary>
        private bool ThereWereNotChanges()
        {
            if (SelectedTypeIndex == 0)
            {
                var tmp = (Infrastructure)SelectedStructInSearch;

                // The stored text is parsed with RoundtripKind, but DateTime equality compares
                // ticks and ignores Kind. A picked midnight date therefore equals
                // "2001-09-15T00:00:00Z" read this way.
                return ((NomField == tmp.Nom) && (DescripField == tmp.Description) 
                    && (NomDirigeant == tmp.NomDirigeant)
                    && (DateCreationEcole == DateTime.Parse(tmp.DateCreationEcole, null, System.Globalization.DateTimeStyles.RoundtripKind)));
            }
            else if (SelectedTypeIndex == 1)
            {
                var tmp = (Salle)SelectedStructInSearch;

                // Requiring Tag "n/a" means a special room switched to ordinary counts as a change
                // even when every other field is the same.
                return ((NomField == tmp.Nom) && (DescripField == tmp.Description) 
                    && (Contenance == tmp.Contenance.ToString()) && (SelectedProprio == tmp.Proprio)
                    && (tmp.Tag == "n/a"));
            }
            else if (SelectedTypeIndex == 2)
            {
                var tmp = (Salle)SelectedStructInSearch;
                return ((NomField == tmp.Nom) && (DescripField == tmp.Description) 
                    && (Contenance2 == tmp.Contenance.ToString()) && (SelectedProprio == tmp.Proprio)
                    && (SelectedTypeSalle == tmp.Tag));
            }
            else if (SelectedTypeIndex == 3)
            {
                var tmp = (Surface)SelectedStructInSearch;
                // The picker index is turned back into the stored one-based id before comparing.
                return ((NomField == tmp.Nom) && (DescripField == tmp.Description)
                    && ((SelectedSurfaceIndex + 1) == tmp.IdTypeSurface));
            }
            return true;
        }

        /// <summary>
        /// Runs the whole edit. It needs a chosen record, a type index that fits its class, a
        /// connection and a valid form. It then compares the form with the stored data, asks for
        /// confirmation, and updates position, photo and record one after another. Each of the
        /// three steps reports its own success or failure and does not stop the others.
        /// </summary>
        private async void CommandModif()
        {
            if (SelectedStructInSearch == null)
            {
                await Shell.Current.DisplayAlert("Oubli ?", "Veuillez rechercher l'infrastructure à modifier.", "OK");
            }
            else if ((SelectedTypeIndex == 0 && SelectedStructInSearch is not Infrastructure)
                || (SelectedTypeIndex is 1 or 2 && SelectedStructInSearch is not Salle)
                || (SelectedTypeIndex == 3 && SelectedStructInSearch is not Surface))
            {
                await Shell.Current.DisplayAlert("Erreur", "Le type d'une structure ne peut être changé qu'entre salle et salle particulière.", "OK");
            }
            else
            {
                var supaDB = new SupaDataBase(SupaClient);
                if (supaDB.CheckInternet())
                {
                    if (CannotEnreOrModif() == false)
                    {
                        IsBusy = true;
                        IsModifying = true;

                        // Both stored values are fetched before the confirmation, and their
                        // results also decide which update steps run later.
                        bool testPhoto = await PhotoNotChanged();
                        bool testPos = await PositionGeoNotChanged();

                        // With & all three results are combined without short-circuiting. The two
                        // awaited ones are already computed, so only ThereWereNotChanges runs
                        // here.
                        if (ThereWereNotChanges() & testPhoto & testPos)
                        {
                            IsBusy = false;
                            IsModifying = false;
                            await Shell.Current.DisplayAlert("Oubli ?", "Vous n'avez effectué aucune modification.", "OK");
                        }
                        else
                        {
                            // The busy flags are cleared while the confirmation dialog is open and
                            // set again only if the user accepts.
                            IsBusy = false;
                            IsModifying = false;
                            bool didWell = false;
                            bool didWellPosition = false;
                            bool didWellPhoto = false;
                            if (await Shell.Current.DisplayAlert("Confirmation", $"Êtes-vous sûr de vouloir modifier cette {SelectedType} ?", "Oui", "Non"))
                            {
                                IsBusy = true;
                                IsModifying = true;

                                // double.Parse uses the current culture, as the check in
                                // CannotEnreOrModif did, so both values read as numbers here.
                                var latDouble = double.Parse(this.Latitude);
                                var longDouble = double.Parse(this.Longitude);

                                if (!testPos)
                                {
                                    // The position row is updated only when CheckPointExistOnMap
                                    // accepts the point and CheckPosExist finds no structure
                                    // already there. A refusal shows an alert but still lets the
                                    // photo and record steps run.
                                    if ((await CheckPointExistOnMap(latDouble, longDouble)))
                                    {
                                        if (!await supaDB.CheckPosExist(latDouble, longDouble))
                                        {
                                            if (SelectedTypeIndex == 0)
                                            {
                                                var infraInSearch = (Infrastructure)SelectedStructInSearch;
                                                // The existing position row is fetched again and
                                                // changed in place, so its id, and with it the
                                                // structure's link to it, stays the same.
                                                var tmpPos = await supaDB.GetPositionGeo(infraInSearch.IdPositionGeo);
                                                tmpPos.Latitude = latDouble;
                                                tmpPos.Longitude = longDouble;
                                                didWellPosition = await supaDB.UpdatePositionGeo(tmpPos);
                                            }
                                            else if (SelectedTypeIndex == 1)
                                            {
                                                var infraInSearch = (Salle)SelectedStructInSearch;
                                                var tmpPos = await supaDB.GetPositionGeo(infraInSearch.IdPositionGeo);
                                                tmpPos.Latitude = latDouble;
                                                tmpPos.Longitude = longDouble;
                                                didWellPosition = await supaDB.UpdatePositionGeo(tmpPos);
                                            }
                                            else if (SelectedTypeIndex == 2)
                                            {
                                                var infraInSearch = (Salle)SelectedStructInSearch;
                                                var tmpPos = await supaDB.GetPositionGeo(infraInSearch.IdPositionGeo);
                                                tmpPos.Latitude = latDouble;
                                                tmpPos.Longitude = longDouble;
                                                didWellPosition = await supaDB.UpdatePositionGeo(tmpPos);
                                            }
                                            else if (SelectedTypeIndex == 3)
                                            {
                                                var infraInSearch = (Surface)SelectedStructInSearch;
                                                var tmpPos = await supaDB.GetPositionGeo(infraInSearch.IdPositionGeo);
                                                tmpPos.Latitude = latDouble;
                                                tmpPos.Longitude = longDouble;
                                                didWellPosition = await supaDB.UpdatePositionGeo(tmpPos);
                                            }

                                            if (didWellPosition)
                                            {
                                                await Shell.Current.DisplayAlert("Succès", $"Modification de la position de cette {SelectedType} réussie.", "OK");
                                            }
                                            else
                                            {
                                                await Shell.Current.DisplayAlert("Erreur", $"Une erreur s'est produite lors de la modification de la position de cette {SelectedType}.", "OK");
                                            }
                                        }
                                        else
                                        {
                                            await Shell.Current.DisplayAlert("Erreur", "Une structure se trouve déjà à ces coordonnées.", "OK");
                                        }
                                    }
                                    else
                                    {
                                        await Shell.Current.DisplayAlert("Erreur", "Ces coordonnées n'appartiennent ni à la zone géographique de l'Université de Obdaro, ni à ses alentours.", "OK");
                                    }
                                }
                                
                                // The stored file is deleted before the new one is uploaded with
                                // the form's coordinate text. PathToImage still holding the
                                // placeholder name means no picked file, so the embedded default
                                // image resource is uploaded instead, and its new URL replaces the
                                // one in the photo row.
                                if (!testPhoto)
                                {
                                    PhotoDestination photo;
                                    if (SelectedTypeIndex == 0)
                                    {
                                        var infraInSearch = (Infrastructure)SelectedStructInSearch;
                                        photo = await supaDB.GetPhotoDestinatioon(infraInSearch.IdPhotoDestination);
                                        await supaDB.DeletePhoto(photo.CheminVersDestination);
                                        if(PathToImage != "defaultinfraim.png")
                                        {
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(PathToImage, Latitude, Longitude);
                                        }
                                        else
                                        {
                                            var defaultPath = await supaDB.GetDefaultImInfraPath("GeoCampus.Resources.Images.defaultim.png");
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(defaultPath, Latitude, Longitude);
                                        }
                                        didWellPhoto = await supaDB.UpdatePhoto(photo);
                                    }
                                    else if (SelectedTypeIndex == 1)
                                    {
                                        var infraInSearch = (Salle)SelectedStructInSearch;
                                        photo = await supaDB.GetPhotoDestinatioon(infraInSearch.IdPhotoDestination);
                                        await supaDB.DeletePhoto(photo.CheminVersDestination);
                                        if (PathToImage != "defaultinfraim.png")
                                        {
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(PathToImage, Latitude, Longitude);
                                        }
                                        else
                                        {
                                            var defaultPath = await supaDB.GetDefaultImInfraPath("GeoCampus.Resources.Images.defaultim.png");
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(defaultPath, Latitude, Longitude);
                                        }
                                        didWellPhoto = await supaDB.UpdatePhoto(photo);
                                    }
                                    else if (SelectedTypeIndex == 2)
                                    {
                                        var infraInSearch = (Salle)SelectedStructInSearch;
                                        photo = await supaDB.GetPhotoDestinatioon(infraInSearch.IdPhotoDestination);
                                        await supaDB.DeletePhoto(photo.CheminVersDestination);
                                        if (PathToImage != "defaultinfraim.png")
                                        {
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(PathToImage, Latitude, Longitude);
                                        }
                                        else
                                        {
                                            var defaultPath = await supaDB.GetDefaultImInfraPath("GeoCampus.Resources.Images.defaultim.png");
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(defaultPath, Latitude, Longitude);
                                        }
                                        didWellPhoto = await supaDB.UpdatePhoto(photo);
                                    }
                                    else if (SelectedTypeIndex == 3)
                                    {
                                        var infraInSearch = (Surface)SelectedStructInSearch;
                                        photo = await supaDB.GetPhotoDestinatioon(infraInSearch.IdPhotoDestination);
                                        await supaDB.DeletePhoto(photo.CheminVersDestination);
                                        if (PathToImage != "defaultinfraim.png")
                                        {
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(PathToImage, Latitude, Longitude);
                                        }
                                        else
                                        {
                                            var defaultPath = await supaDB.GetDefaultImInfraPath("GeoCampus.Resources.Images.defaultim.png");
                                            photo.CheminVersDestination = await supaDB.SavePhotoAndReturnURL(defaultPath, Latitude, Longitude);
                                        }
                                        didWellPhoto = await supaDB.UpdatePhoto(photo);
                                    }

                                    if (didWellPhoto)
                                    {
                                        await Shell.Current.DisplayAlert("Succès", $"Modification de la photo de cette {SelectedType} réussie.", "OK");
                                    }
                                    else
                                    {
                                        await Shell.Current.DisplayAlert("Erreur", $"Une erreur s'est produite lors de la modification de la photo de cette {SelectedType}.", "OK");
                                    }
                                }
                                
                                // Only the record fields are checked here, since position and
                                // photo are handled above. Names are saved in capitals.
                                if (!ThereWereNotChanges())
                                {
                                    if (SelectedTypeIndex == 0)
                                    {
                                        var infraInSearch = (Infrastructure)SelectedStructInSearch;
                                        infraInSearch.Nom = this.NomField.ToUpper();
                                        infraInSearch.Description = this.DescripField;
                                        // The format copies T and Z as literal characters. 15
                                        // September 2001 at midnight becomes
                                        // "2001-09-15T00:00:00Z", which the substring parsing in
                                        // FillInfos reads back.
                                        infraInSearch.DateCreationEcole = this.DateCreationEcole.ToString("yyyy-MM-ddTHH:mm:ssZ");
                                        infraInSearch.NomDirigeant = this.NomDirigeant.ToUpper();

                                        didWell = await supaDB.UpdateInfra(infraInSearch);
                                    }
                                    else if (SelectedTypeIndex == 1)
                                    {
                                        var infraInSearch = (Salle)SelectedStructInSearch;
                                        infraInSearch.Nom = this.NomField.ToUpper();
                                        infraInSearch.Description = this.DescripField;
                                        infraInSearch.Proprio = this.SelectedProprio;
                                        infraInSearch.Contenance = int.Parse(this.Contenance);
                                        // "n/a" marks an ordinary room, so saving a special room
                                        // as type 1 turns it back into an ordinary one.
                                        infraInSearch.Tag = "n/a";

                                        didWell = await supaDB.UpdateSalle(infraInSearch);
                                    }
                                    else if (SelectedTypeIndex == 2)
                                    {
                                        var infraInSearch = (Salle)SelectedStructInSearch;
                                        infraInSearch.Nom = this.NomField.ToUpper();
                                        infraInSearch.Description = this.DescripField;
                                        infraInSearch.Proprio = this.SelectedProprio;
                                        infraInSearch.Contenance = int.Parse(this.Contenance2);
                                        infraInSearch.Tag = this.SelectedTypeSalle;

                                        didWell = await supaDB.UpdateSalle(infraInSearch);
                                    }
                                    else if (SelectedTypeIndex == 3)
                                    {
                                        var infraInSearch = (Surface)SelectedStructInSearch;
                                        infraInSearch.Nom = this.NomField.ToUpper();
                                        infraInSearch.Description = this.DescripField;
                                        // Converts the zero-based picker index back to the
                                        // one-based surface type id.
                                        infraInSearch.IdTypeSurface = SelectedSurfaceIndex + 1;

                                        didWell = await supaDB.UpdateSurf(infraInSearch);
                                    }

                                    if (didWell)
                                    {
                                        await Shell.Current.DisplayAlert("Succès", $"Cette {SelectedType} a bien été modifiée.", "OK");
                                    }
                                    else
                                    {
                                        await Shell.Current.DisplayAlert("Erreur", $"Une erreur s'est produite lors de la modification de cette {SelectedType}.", "OK");
                                    }
                                }                                

                                // Runs once the user has confirmed, whatever each step returned,
                                // so the form is emptied even after a failed update.
                                ResetFields();
                            }
                        }
                    }
                    else
                    {
                        await Shell.Current.DisplayAlert("Erreur", "Veuillez remplir tous les champs demandés.", "OK");
                    }
                    // Reached on the saved, unchanged and invalid-form paths, so the flags never
                    // stay set after this method finishes normally.
                    IsBusy = false;
                    IsModifying = false;
                }
                else
                {
                    await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
                }
            }
        }

        /// <summary>
        /// Deletes the chosen record after a confirmation, passing the object to DeleteStructure as
        /// it is. There is no connectivity check first. The form is reset only on success, and the
        /// busy flags are cleared even when the user declines.
        /// </summary>
        private async void CommandSup()
        {
            if (SelectedStructInSearch == null)
            {
                await Shell.Current.DisplayAlert("Oubli ?", "Veuillez rechercher l'infrastructure à supprimer.", "OK");
            }
            else
            {
                var supaDB = new SupaDataBase(SupaClient);
                
                if(await Shell.Current.DisplayAlert("Confirmation", $"Êtes-vous sûr de vouloir supprimer cette {SelectedType} ?", "Oui", "Non"))
                {
                    IsBusy = true;
                    IsDeleting = true;
                    if (await supaDB.DeleteStructure(SelectedStructInSearch))
                    {
                        await Shell.Current.DisplayAlert("Succès", $"Cette {SelectedType} a bien été supprimée.", "OK");
                        ResetFields();
                    }
                    else
                    {
                        await Shell.Current.DisplayAlert("Erreur", $"Une erreur s'est produite lors de la suppression de cette {SelectedType}.", "OK");
                    }
                }
                IsBusy = false;
                IsDeleting = false;
            }
        }

        /// <summary>
        /// Lets the user pick a replacement image. The name is checked case-insensitively against
        /// the accepted extensions. A picked file puts its full local path in PathToImage, which is
        /// what makes PhotoNotChanged report a change.
        /// </summary>
        private async void CommandImageChoosing()
        {
            try
            {
                var result = await FilePicker.PickAsync(); // j'appelle le picker
                                                           // si l'utilisateur choisi un fichier
                if (result != null)
                {
                    if (result.FileName.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) ||
                       result.FileName.EndsWith("png", StringComparison.OrdinalIgnoreCase) ||
                       result.FileName.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) ||
                       result.FileName.EndsWith("svg", StringComparison.OrdinalIgnoreCase))
                    {
                        // The path is kept as the upload source for CommandModif and the file
                        // source is built from it for the preview.
                        this.PathToImage = result.FullPath; // je récupère son chemin
                        this.PathToImageModif = ImageSource.FromFile(PathToImage);
                    }
                    else
                    {
                        await Shell.Current.DisplayAlert("Erreur", "Il semble que vous ayez choisi un fichier autre qu'une image, ou autre qu'une image compatible (.png, .jpg, .jpeg ou .svg).", "OK");
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the picker, such as a denied permission, ends here and leaves
                // the current image unchanged.
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du choix de l'image.", "OK");
            }
        }
    }
}
