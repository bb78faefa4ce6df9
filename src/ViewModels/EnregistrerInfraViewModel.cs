/*
 * Collects the fields of a form that records a campus structure on the map, checks them for the
 * kind of structure chosen, and sends them to the Supabase-backed service. The kind comes from
 * SelectedTypeIndex, whose values 0 to 3 follow the order of TypesInfra, and validation, model
 * building and the create call all branch on it. Owner and surface-type lists are fetched through
 * CommandLoadLists, while structure kinds and room types are fixed in the constructor. Saving runs
 * validation, a connectivity check, the map-area check, a confirmation, a position check and
 * creation, then clears the form on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoCampus.Models;
using GeoCampus.Services;
using System.ComponentModel;
using System.Windows.Input;
using Supabase;

namespace GeoCampus.ViewModels
{
    public partial class EnregistrerInfraViewModel : BaseViewModel
    {

        #region Les listes 
        /// <summary>
        /// The order of these entries is the meaning of SelectedTypeIndex: 0 is a school or
        /// administration, 1 a room, 2 a special room and 3 a surface, as the switch in CommandEnre
        /// expects.
        /// </summary>
        public List<string> TypesInfra { get; set; }
        /// <summary>
        /// Observable so that LoadLists replacing the whole list refreshes the bound picker. The
        /// selected position in this list is passed as-is to CreateSurface.
        /// </summary>
        [ObservableProperty]
        public List<string> typesDeSurface;
        [ObservableProperty]
        public List<string> proprietaires;
        /// <summary>
        /// Fixed room types. The chosen text, not its index, becomes the Tag of a special room.
        /// </summary>
        public List<string> TypesDeSalle { get; set; }
        #endregion

        #region les commandes
        public ICommand CommandEnregistrer { get; private set; }
        public ICommand CommandImageTap { get; private set; }
        public ICommand CommandLoadLists { get; private set; }
        #endregion
        /// <summary>
        /// Shared by every command, and each command wraps it in a new SupaDataBase.
        /// </summary>
        private Supabase.Client SupaClient { get; set; }

        #region Les ObservableProperty

        /// <summary>
        /// Holds a bundled image name until the user picks a file, then the file's full path.
        /// ResetFields restores the default.
        /// </summary>
        [ObservableProperty]
        private string pathToImage = "defaultinfraim.png";

        [ObservableProperty]
        private string nomField = string.Empty;
        [ObservableProperty]
        private string descripField = string.Empty;
        /// <summary>
        /// 1 January 1900 acts as "no date entered": CannotEnreOrModif refuses kind 0 while the
        /// date still equals it, and ResetFields sets it back.
        /// </summary>
        [ObservableProperty]
        private DateTime dateCreationEcole = new(1900, 1, 1);
        [ObservableProperty]
        private string nomDirigeant = string.Empty;
        /// <summary>
        /// Capacity for a plain room (kind 1). A special room (kind 2) reads Contenance2 instead,
        /// so each form keeps its own value.
        /// </summary>
        [ObservableProperty]
        private string contenance = string.Empty;
        [ObservableProperty]
        private string contenance2 = string.Empty;
        [ObservableProperty]
        private string latitude = string.Empty;
        [ObservableProperty]
        private string longitude = string.Empty;
        [ObservableProperty]
        private string selectedType = string.Empty;
        [ObservableProperty]
        private string selectedProprio = string.Empty;
        [ObservableProperty]
        private string selectedTypeSalle = string.Empty;
        [ObservableProperty]
        private string selectedSurface = string.Empty;
        [ObservableProperty]
        private string selectedTagOrTypeInfra = string.Empty;

        /// <summary>
        /// -1 means no picker selection. CannotEnreOrModif treats -1 on a needed picker as a
        /// missing field.
        /// </summary>
        [ObservableProperty]
        private int selectedTypeIndex = -1;
        [ObservableProperty]
        private int selectedProprioIndex = -1;
        [ObservableProperty]
        private int selectedTypeSalleIndex = -1;
        [ObservableProperty]
        private int selectedSurfaceIndex = -1;
        [ObservableProperty]
        private int selectedTagOrTypeInfraIndex = -1;
        #endregion

        public EnregistrerInfraViewModel(Client client)
        {
            SupaClient = client;
            TypesInfra =
            [
                "Ecole / Faculté / Administration",
                "Salle",
                "Salle particulière",
                "Surface"
            ];
            TypesDeSalle =
            [
                "Bibliothèque",
                "Laboratoire",
                "Salle de réunion",
                "Cantine",
            ];
            CommandEnregistrer = new RelayCommand(CommandEnre);
            CommandImageTap = new RelayCommand(CommandImageChoosing);
            CommandLoadLists = new RelayCommand(LoadLists);
        }

        /// <summary>
        /// async void because RelayCommand takes a plain Action. Fetching is skipped once both
        /// lists exist and at least one has entries: on the first call both are null, so owners and
        /// then surface types are fetched one after the other; a later call with three owners
        /// returns at once. IsBusy frames the two fetches.
        /// </summary>
        private async void LoadLists()
        {
            if (Proprietaires != null && TypesDeSurface != null) if (Proprietaires.Count > 0 || TypesDeSurface.Count > 0) return;
            IsBusy = true;
            SupaDataBase supabaseService = new(SupaClient);
            Proprietaires = await supabaseService.GetProprios();
            TypesDeSurface = await supabaseService.GetTypeSurface();
            IsBusy = false;
        }

        /// <summary>
        /// Capacity must be a whole number. A value such as "12.5", "12,5" or letters is refused,
        /// while "12" passes.
        /// </summary>
        private bool IsNotWholeNumber(string value)
        {
            return !int.TryParse(value, out _);
        }

        /// <summary>
        /// Returns true when saving must be refused. Any kind index outside 0 to 3, including -1
        /// when no kind is chosen, falls through to true. Example: kind 1, Contenance "20", owner
        /// index 0 and name, description and both coordinates filled gives false, so saving goes
        /// on.
        /// </summary>
        private bool CannotEnreOrModif()
        {
            // Coordinates that do not read as numbers block saving like empty ones.
            if (!double.TryParse(Latitude, out _) || !double.TryParse(Longitude, out _)) return true;
            if (SelectedTypeIndex == 0) // Infra
            {
                // A school or administration needs a director and a real creation date, but no
                // capacity or owner.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) || string.IsNullOrEmpty(Latitude) ||
                             string.IsNullOrEmpty(Longitude) || string.IsNullOrEmpty(NomDirigeant) || DateCreationEcole == new DateTime(1900, 1, 1);
            }
            else if (SelectedTypeIndex == 1) // Salle
            {
                // IsNotWholeNumber guarantees that int.Parse in GetSalleInfos will succeed on
                // Contenance.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) || string.IsNullOrEmpty(Latitude) ||
                             string.IsNullOrEmpty(Longitude) || string.IsNullOrEmpty(Contenance) || IsNotWholeNumber(Contenance) || SelectedProprioIndex == -1;
            }
            else if (SelectedTypeIndex == 2) // Salle particulière
            {
                // Same rule as a plain room, but on Contenance2, and a room type must also be
                // chosen.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) || string.IsNullOrEmpty(Latitude) ||
                             string.IsNullOrEmpty(Longitude) || string.IsNullOrEmpty(Contenance2) || IsNotWholeNumber(Contenance2) || SelectedProprioIndex == -1 || SelectedTypeSalleIndex == -1;
            }
            else if (SelectedTypeIndex == 3) // Surface
            {
                // A surface needs only its surface type besides the common fields.
                return string.IsNullOrEmpty(NomField) || string.IsNullOrEmpty(DescripField) || string.IsNullOrEmpty(Latitude) ||
                              string.IsNullOrEmpty(Longitude) || SelectedSurfaceIndex == -1;
            }
            return true;
        }
        /// <summary>
        /// Puts every field and picker back to its starting value. The loaded lists are kept, so
        /// LoadLists does not fetch them again.
        /// </summary>
        private void ResetFields()
        {
            PathToImage = "defaultinfraim.png";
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
        /// Names are uppercased, so "amphi a" is stored as "AMPHI A". The date 15 March 2001 is
        /// formatted as "2001-03-15T00:00:00Z", with the T and Z copied into the string as written.
        /// </summary>
        private Infrastructure GetInfraInfos()
        {
            return new Infrastructure
            {
                Nom = NomField.ToUpper(),
                Description = DescripField,
                DateCreationEcole = DateCreationEcole.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                NomDirigeant = NomDirigeant.ToUpper(),
            };
        }
        /// <summary>
        /// A new room is always recorded as available. int.Parse relies on CannotEnreOrModif having
        /// passed first.
        /// </summary>
        private Salle GetSalleInfos()
        {
            return new Salle
            {
                Nom = NomField.ToUpper(),
                Description = DescripField,
                Proprio = SelectedProprio,
                Contenance = int.Parse(Contenance),
                Disponibilite = true,
            };
        }
        /// <summary>
        /// Differs from GetSalleInfos only in reading Contenance2 and in carrying the chosen room
        /// type as Tag.
        /// </summary>
        private Salle GetSallePartiInfos()
        {
            return new Salle
            {
                Nom = NomField.ToUpper(),
                Description = DescripField,
                Proprio = SelectedProprio,
                Contenance = int.Parse(Contenance2),
                Tag = SelectedTypeSalle,
                Disponibilite = true,
            };
        }
        /// <summary>
        /// The surface type is not part of this model; CommandEnre hands it to CreateSurface as
        /// SelectedSurfaceIndex.
        /// </summary>
        private Surface GetSurfaceInfos()
        {
            return new Surface
            {
                Nom = NomField.ToUpper(),
                Description = DescripField,
            };
        }

        /// <summary>
        /// Reports the save result using SelectedType in the message.
        /// </summary>
        private async Task CheckIfEnreGood(bool verificationVerdict)
        {
            if (verificationVerdict)
            {
                await Shell.Current.DisplayAlert("Succès", "Cette " + SelectedType + " a bien été enregistrée.", "OK");
                // Must come after the alert, because ResetFields clears SelectedType, which the
                // message reads.
                ResetFields();
            }
            else
            {
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'enregistrement de cette " + SelectedType + ".", "OK");
            }
        }
        /// <summary>
        /// Order of checks: field validation, connectivity, map area, confirmation, and a free
        /// position before creation. Each failure shows its own alert and stops.
        /// </summary>
        private async void CommandEnre()
        {
            SupaDataBase supabaseService = new(SupaClient);
            if (CannotEnreOrModif())
            {
                await Shell.Current.DisplayAlert("Erreur", "Veuillez remplir tous les champs demandés.", "OK");
            }
            else if (supabaseService.CheckInternet())
            {
                // Stays false when the position is already taken, so after the "already a
                // structure" alert CheckIfEnreGood also shows the failure alert.
                bool verify = false;
                // Both values are already known to read as numbers here. They are parsed only
                // after validation has passed.
                double Lat = double.Parse(Latitude);
                double Long = double.Parse(Longitude);
                if (await CheckPointExistOnMap(Lat, Long))
                {
                    switch (SelectedTypeIndex)
                    {
                        // The four cases follow one pattern and differ only in which builder and
                        // create call they use.
                        case 0: // Infrastructure
                            if (await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir enregistrer cette " + SelectedType +" ?", "Oui", "Non"))
                            {
                                // Set only after the user confirms. The single reset after the
                                // switch clears it for every branch, including a refusal or a
                                // point outside the area.
                                IsBusy = true;
                                if (!await supabaseService.CheckPosExist(Lat, Long))
                                {
                                    Infrastructure infrastructureInfra = GetInfraInfos();
                                    verify = await supabaseService.CreateInfra(infrastructureInfra, PathToImage, Lat, Long);
                                }
                                else
                                {
                                    await Shell.Current.DisplayAlert("Erreur", "Une structure se trouve déjà à ces coordonnées.", "OK");
                                }

                                await CheckIfEnreGood(verify);
                            }
                            break;
                        case 1: // Salle
                            if (await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir enregistrer cette " + SelectedType + " ?", "Oui", "Non"))
                            {
                                IsBusy = true;
                                if (!await supabaseService.CheckPosExist(Lat, Long))
                                {
                                    Salle salleInfra = GetSalleInfos();
                                    verify = await supabaseService.CreateSalle(salleInfra, PathToImage, Lat, Long);
                                }
                                else
                                {
                                    await Shell.Current.DisplayAlert("Erreur", "Une structure se trouve déjà à ces coordonnées.", "OK");
                                }

                                await CheckIfEnreGood(verify);
                            }
                            break;
                        case 2: // Salle particulière
                            if (await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir enregistrer cette " + SelectedType + " ?", "Oui", "Non"))
                            {
                                IsBusy = true;
                                if (!await supabaseService.CheckPosExist(Lat, Long))
                                {
                                    Salle salleInfra = GetSallePartiInfos();
                                    verify = await supabaseService.CreateSalle(salleInfra, PathToImage, Lat, Long);
                                }
                                else
                                {
                                    await Shell.Current.DisplayAlert("Erreur", "Une structure se trouve déjà à ces coordonnées.", "OK");
                                }

                                await CheckIfEnreGood(verify);
                            }
                            break;
                        case 3: // Surface
                            if (await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir enregistrer cette " + SelectedType + " ?", "Oui", "Non"))
                            {
                                IsBusy = true;
                                if (!await supabaseService.CheckPosExist(Lat, Long))
                                {
                                    Surface surfaceInfra = GetSurfaceInfos();
                                    // Passes the surface type as its position in TypesDeSurface,
                                    // not as text.
                                    verify = await supabaseService.CreateSurface(surfaceInfra, PathToImage, SelectedSurfaceIndex, Lat, Long);
                                }
                                else
                                {
                                    await Shell.Current.DisplayAlert("Erreur", "Une structure se trouve déjà à ces coordonnées.", "OK");
                                }
                                await CheckIfEnreGood(verify);
                            }
                            break;
                    }
                }
                else
                {
                    await Shell.Current.DisplayAlert("Erreur", "Ces coordonnées n'appartiennent ni à la zone géographique de l'Université de Ngaoundéré, ni à ses alentours.", "OK");
                }
                // Reached after every outcome inside the online branch, so the busy state never
                // outlives a save attempt.
                IsBusy = false;

            }
            else
            {
                await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, veuillez vérifier votre connexion (Données mobiles ou Wifi ?).", "OK");
            }
        }
        /// <summary>
        /// async void for the same RelayCommand reason as LoadLists. Any exception from the picker
        /// is caught and shown as an alert, leaving PathToImage unchanged. When the user cancels,
        /// the picker yields null and nothing changes.
        /// </summary>
        private async void CommandImageChoosing()
        {
            try
            {
                var fileResult = await FilePicker.PickAsync();

                if (fileResult is not null)
                {
                    // The check matches only the end of the file name and ignores case, so
                    // "Photo.JPG" and "plan.svg" are accepted and "notes.pdf" is refused.
                    if (fileResult.FileName.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) ||
                            fileResult.FileName.EndsWith("png", StringComparison.OrdinalIgnoreCase) ||
                            fileResult.FileName.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) ||
                            fileResult.FileName.EndsWith("svg", StringComparison.OrdinalIgnoreCase))
                    {
                        // The full path is kept, not the name, because the save calls receive
                        // PathToImage.
                        PathToImage = fileResult.FullPath;
                    }
                    else
                    {
                        await Shell.Current.DisplayAlert("Erreur", "Il semble que vous ayez choisi un fichier autre qu'une image, ou autre qu'une image compatible (.png, .jpg, .jpeg ou .svg).", "OK");
                    }
                }
            }
            catch (Exception)
            {
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du choix de l'image.", "OK");
            }
        }
    }
}
