/*
 * Wraps one Supabase client to read and write GeoCampus accounts, structures (surfaces,
 * infrastructures and rooms), their position and photo rows, the photos storage bucket, and room
 * requests with their treatments. Most reads fetch a whole table and then filter, join or count in
 * memory. Structure lists are joined with the position and photo tables by id. The signed-in
 * account lives in SeConnecterViewModel.ConnectedAccount: CheckConnection sets it, and the request
 * methods read it, so sign-in must come first. Creating a structure chains a position row, a photo
 * upload, a photo row and the structure row, and rolls back on failure; DeleteStructure removes
 * the same pieces.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GeoCampus.Handlers;
using GeoCampus.Models;
using GeoCampus.ViewModels;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace GeoCampus.Services
{
    /// <summary>
    /// Accès aux tables et au stockage Supabase pour les écrans d'administration. Like
    /// GeoCampusLocalDB, every error is logged and answered as false, an empty collection or null.
    /// </summary>
    public class SupaDataBase
    {
        // Bucket des photos des structures.
        private const string Bucket = "photos";
        // Valeur des pickers quand aucune photo n'a été choisie : l'image par défaut est envoyée.
        private const string NoPhotoChosen = "defaultinfraim.png";
        /// <summary>
        /// Manifest name of the embedded default picture. GetDefaultImInfraPath also uses it as the
        /// file name of its copy in the app data folder.
        /// </summary>
        private const string DefaultImResource = "GeoCampus.Resources.Images.defaultim.png";
        // Tag d'une salle ordinaire ; tout autre tag = salle particulière.
        private const string TagSalleOrdinaire = "n/a";

        /// <summary>
        /// Set once by the constructor; every query and storage call in the class goes through this
        /// client.
        /// </summary>
        private Supabase.Client SupaClient { get; set; }

        public SupaDataBase(Supabase.Client client)
        {
            SupaClient = client;
        }

        /// <summary>
        /// Only NetworkAccess.Internet counts as online, so constrained, local-only or unknown
        /// access all return false.
        /// </summary>
        public bool CheckInternet()
        {
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }

        private static bool SameText(string a, string b)
        {
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        #region Comptes

        //SHA-256 du mot de passe (UTF-8), en hexadécimal minuscule : ce que la table compte garde
        public static string HashPassword(string motDePasse)
        {
            // A null password is hashed as the empty string, so it never throws. The result is
            // always 64 lowercase hex characters, and CheckConnection compares it with the stored
            // hash ignoring case.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(motDePasse ?? string.Empty)));
        }

        /// <summary>
        /// Loads the whole compte table on each call; every account lookup below filters this list
        /// in memory.
        /// </summary>
        private async Task<List<Compte>> GetComptes()
        {
            return (await SupaClient.From<Compte>().Get()).Models;
        }

        /// <summary>
        /// Sets SeConnecterViewModel.ConnectedAccount (null when refused) and returns the account's
        /// type code, or -1 when no account has this e-mail (any case) and password.
        /// </summary>
        public async Task<int> CheckConnection(string email, string motDePasse)
        {
            try
            {
                // The plain password is hashed before comparing, so the table holds only hashes
                // and a plain-text value in MotDePasse never matches.
                string hash = HashPassword(motDePasse);
                // Takes the first account whose e-mail matches with SameText and whose stored hash
                // matches. If two rows match, the table's order decides which one is used.
                var compte = (await GetComptes()).FirstOrDefault(c => SameText(c.EMail, email)
                    && string.Equals(c.MotDePasse, hash, StringComparison.OrdinalIgnoreCase));

                // This static account is what CheckDemandeCanBeSent, CheckDemandeAlreadyExist and
                // GetDemandesToTrait read later; a failed login clears it.
                SeConnecterViewModel.ConnectedAccount = compte;
                return compte is null ? -1 : compte.IdTypeCompte;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                // On a network or query error the previous session is dropped as well, so callers
                // never keep a stale account after a failed attempt.
                SeConnecterViewModel.ConnectedAccount = null;
                return -1;
            }
        }

        public async Task<Compte> GetAccount(int idCompte)
        {
            try
            {
                // Returns null both when the id is unknown and when the query fails, so callers
                // cannot tell these two cases apart.
                return (await GetComptes()).FirstOrDefault(c => c.IdCompte == idCompte);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return null;
            }
        }

        //compte qui parle pour ce propriétaire (le receveur des demandes de ses salles)
        public async Task<Compte> GetAccount(string proprio)
        {
            try
            {
                // Matches Proprietaire with SameText and returns the first hit, so an owner
                // spelled "Bibliothèque " finds the account stored as "bibliothèque".
                return (await GetComptes()).FirstOrDefault(c => SameText(c.Proprietaire, proprio));
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return null;
            }
        }

        public async Task<Compte> GetAccountByType(int idTypeCompte)
        {
            try
            {
                // Returns the first account of that type in table order, which is only meaningful
                // when the type has a single account.
                return (await GetComptes()).FirstOrDefault(c => c.IdTypeCompte == idTypeCompte);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return null;
            }
        }

        public async Task<bool> CheckMailExist(string email)
        {
            try
            {
                return (await GetComptes()).Any(c => SameText(c.EMail, email));
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        //compte.MotDePasse est déjà haché par l'appelant
        public async Task<bool> CreateAccount(Compte compte)
        {
            try
            {
                // The insert returns the stored row, and its generated IdCompte is copied back
                // onto the caller's object so it can be reused without a reload.
                var created = (await SupaClient.From<Compte>().Insert(compte)).Model;
                if (created is null)
                    return false;
                compte.IdCompte = created.IdCompte;
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        public async Task<bool> UpdateAccount(Compte compte)
        {
            try
            {
                // Counts as success only when the update returns at least one row, so an id that
                // is not in the table yields false.
                return (await SupaClient.From<Compte>().Update(compte)).Models.Count > 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        public async Task<bool> DeleteAccount(Compte compte)
        {
            try
            {
                // Success means only that no exception was thrown. The result of the delete is not
                // inspected, so deleting an absent row still returns true.
                await SupaClient.From<Compte>().Delete(compte);
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        #endregion

        #region Listes des pickers

        //noms des infrastructures, propriétaires possibles des salles
        public async Task<List<string>> GetProprios()
        {
            try
            {
                // Every infrastructure name becomes a possible owner, in the order the table
                // returns them; Salle.Proprio and Compte.Proprietaire are compared against these
                // names.
                return (await SupaClient.From<Infrastructure>().Get()).Models.Select(i => i.Nom).ToList();
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return new List<string>();
            }
        }

        // Ordered by id, so index i of the list is the type id i + 1 (CreateSurface, ModifierInfra).
        public async Task<List<string>> GetTypeSurface()
        {
            try
            {
                // CreateSurface turns a picker index back into a type id by adding one, so that
                // mapping depends on the list order of this result.
                return (await SupaClient.From<TypeSurface>().Get()).Models.Select(t => t.NomTypeSurface).ToList();
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return new List<string>();
            }
        }

        #endregion

        #region Lecture des structures

        /// <summary>
        /// A null, blank or exactly "n/a" tag means an ordinary room. The "n/a" check is
        /// case-sensitive, so "N/A" makes the room a special one.
        /// </summary>
        private static bool IsSalleOrdinaire(Salle salle)
        {
            return string.IsNullOrWhiteSpace(salle.Tag) || salle.Tag == TagSalleOrdinaire;
        }

        /// <summary>
        /// A null name is treated as empty, so with a non-empty query it never matches. The query
        /// is trimmed but the name is not.
        /// </summary>
        private static bool NameMatches(string nom, string query)
        {
            // Une requête vide garde tout ; sinon "contient", sans tenir compte de la casse.
            return string.IsNullOrWhiteSpace(query) || (nom ?? string.Empty).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Structures whose name matches the query, as SurfaceGet, InfrastructureGet then SalleGet
        /// (each kind in id order) with Lat/Lon from positiongeo and ImURL from photodestination.
        /// </summary>
        private async Task<ObservableCollection<object>> LoadStructures(string query, bool surfaces, bool infras, Func<Salle, bool> salles)
        {
            try
            {
                // Whole tables are loaded and indexed by id. ToDictionary throws on a duplicate
                // id, which lands in the catch and yields an empty list.
                var positions = (await SupaClient.From<PositionGeo>().Get()).Models.ToDictionary(p => p.Id);
                var photos = (await SupaClient.From<PhotoDestination>().Get()).Models.ToDictionary(p => p.Id);
                // Holds mixed SurfaceGet, InfrastructureGet and SalleGet objects, so consumers
                // must switch on the runtime type.
                var list = new ObservableCollection<object>();

                // The surface, infrastructure and room blocks run in this fixed order and each
                // adds to the same list, which sets the order of the result.
                if (surfaces)
                {
                    foreach (var s in (await SupaClient.From<Surface>().Get()).Models.Where(s => NameMatches(s.Nom, query)))
                        list.Add(ToSurfaceGet(s, positions, photos));
                }

                if (infras)
                {
                    foreach (var i in (await SupaClient.From<Infrastructure>().Get()).Models.Where(i => NameMatches(i.Nom, query)))
                        list.Add(ToInfrastructureGet(i, positions, photos));
                }

                // A null predicate skips the salle table entirely. Otherwise the predicate chooses
                // which rooms are kept: ordinary ones, special ones, or all of them.
                if (salles is not null)
                {
                    foreach (var s in (await SupaClient.From<Salle>().Get()).Models.Where(s => salles(s) && NameMatches(s.Nom, query)))
                        list.Add(ToSalleGet(s, positions, photos));
                }

                return list;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                // Any failure in any table gives an empty list, never a partial one, because the
                // list is built only inside the try.
                return new ObservableCollection<object>();
            }
        }

        /// <summary>
        /// A missing position row gives Lat and Lon of 0, and a missing photo row gives an empty
        /// ImURL; the mapping itself never throws.
        /// </summary>
        private static SurfaceGet ToSurfaceGet(Surface s, Dictionary<int, PositionGeo> positions, Dictionary<int, PhotoDestination> photos)
        {
            positions.TryGetValue(s.IdPositionGeo, out var pos);
            photos.TryGetValue(s.IdPhotoDestination, out var pho);
            return new SurfaceGet
            {
                Id = s.Id,
                Nom = s.Nom,
                Description = s.Description,
                IdTypeSurface = s.IdTypeSurface,
                IdPhotoDestination = s.IdPhotoDestination,
                IdPositionGeo = s.IdPositionGeo,
                Lat = pos?.Latitude ?? 0,
                Lon = pos?.Longitude ?? 0,
                ImURL = pho?.CheminVersDestination ?? string.Empty
            };
        }

        /// <summary>
        /// Same join as ToSurfaceGet: ids are looked up in the preloaded dictionaries, so building
        /// many items costs no extra queries.
        /// </summary>
        private static InfrastructureGet ToInfrastructureGet(Infrastructure i, Dictionary<int, PositionGeo> positions, Dictionary<int, PhotoDestination> photos)
        {
            positions.TryGetValue(i.IdPositionGeo, out var pos);
            photos.TryGetValue(i.IdPhotoDestination, out var pho);
            return new InfrastructureGet
            {
                Id = i.Id,
                Nom = i.Nom,
                Description = i.Description,
                DateCreationEcole = i.DateCreationEcole,
                NomDirigeant = i.NomDirigeant,
                IdPhotoDestination = i.IdPhotoDestination,
                IdPositionGeo = i.IdPositionGeo,
                Lat = pos?.Latitude ?? 0,
                Lon = pos?.Longitude ?? 0,
                ImURL = pho?.CheminVersDestination ?? string.Empty
            };
        }

        /// <summary>
        /// Room fields are copied as stored. Tag keeps its raw value, so callers can tell "n/a"
        /// from other tags.
        /// </summary>
        private static SalleGet ToSalleGet(Salle s, Dictionary<int, PositionGeo> positions, Dictionary<int, PhotoDestination> photos)
        {
            positions.TryGetValue(s.IdPositionGeo, out var pos);
            photos.TryGetValue(s.IdPhotoDestination, out var pho);
            return new SalleGet
            {
                Id = s.Id,
                Nom = s.Nom,
                Description = s.Description,
                Proprio = s.Proprio,
                Contenance = s.Contenance,
                Disponibilite = s.Disponibilite,
                Tag = s.Tag,
                IdPhotoDestination = s.IdPhotoDestination,
                IdPositionGeo = s.IdPositionGeo,
                Lat = pos?.Latitude ?? 0,
                Lon = pos?.Longitude ?? 0,
                ImURL = pho?.CheminVersDestination ?? string.Empty
            };
        }

        /// <summary>
        /// The empty query keeps every row, because NameMatches accepts any blank query.
        /// </summary>
        public Task<ObservableCollection<object>> GetInfras() => GetInfras(string.Empty);

        public Task<ObservableCollection<object>> GetInfras(string query) => LoadStructures(query, false, true, null);

        //salles ordinaires (Tag "n/a")
        public Task<ObservableCollection<object>> GetSalles() => GetSalles(string.Empty);

        /// <summary>
        /// Passing IsSalleOrdinaire as the predicate keeps rooms with a null, blank or "n/a" tag.
        /// </summary>
        public Task<ObservableCollection<object>> GetSalles(string query) => LoadStructures(query, false, false, IsSalleOrdinaire);

        //salles particulières (bibliothèque, laboratoire...)
        public Task<ObservableCollection<object>> GetSallesParti() => GetSallesParti(string.Empty);

        /// <summary>
        /// This is the exact complement of GetSalles, so every room appears in exactly one of the
        /// two lists.
        /// </summary>
        public Task<ObservableCollection<object>> GetSallesParti(string query) => LoadStructures(query, false, false, s => !IsSalleOrdinaire(s));

        public Task<ObservableCollection<object>> GetSurfaces() => GetSurfaces(string.Empty);

        /// <summary>
        /// Only surfaces are loaded. Infrastructures are skipped by the false flag and rooms by the
        /// null predicate.
        /// </summary>
        public Task<ObservableCollection<object>> GetSurfaces(string query) => LoadStructures(query, true, false, null);

        //surfaces, infrastructures et toutes les salles
        public Task<ObservableCollection<object>> GetStructures() => GetStructures(string.Empty);

        /// <summary>
        /// The accept-all predicate makes rooms of every tag follow the surfaces and
        /// infrastructures.
        /// </summary>
        public Task<ObservableCollection<object>> GetStructures(string query) => LoadStructures(query, true, true, s => true);

        public async Task<SalleGet> GetSpecificSalle(int idSalle)
        {
            try
            {
                // The whole salle table is fetched and searched in memory; an unknown id returns
                // null before the other tables are touched.
                var salle = (await SupaClient.From<Salle>().Get()).Models.FirstOrDefault(s => s.Id == idSalle);
                if (salle is null)
                    return null;

                // Each dictionary is narrowed to the room's single id, so ToSalleGet can reuse the
                // shared mapping unchanged.
                var positions = (await SupaClient.From<PositionGeo>().Get()).Models.Where(p => p.Id == salle.IdPositionGeo).ToDictionary(p => p.Id);
                var photos = (await SupaClient.From<PhotoDestination>().Get()).Models.Where(p => p.Id == salle.IdPhotoDestination).ToDictionary(p => p.Id);
                return ToSalleGet(salle, positions, photos);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return null;
            }
        }

        // Like GeoCampusLocalDB: null when the id is absent, an empty object on error.
        public async Task<PositionGeo> GetPositionGeo(int idPos)
        {
            try
            {
                // Scans the whole positiongeo table in memory for the id.
                return (await SupaClient.From<PositionGeo>().Get()).Models.FirstOrDefault(p => p.Id == idPos);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return new PositionGeo();
            }
        }

        public async Task<PhotoDestination> GetPhotoDestinatioon(int idPhotoDest)
        {
            try
            {
                // Scans the whole photodestination table; as with GetPositionGeo, an absent id
                // gives null and an error gives an empty object.
                return (await SupaClient.From<PhotoDestination>().Get()).Models.FirstOrDefault(p => p.Id == idPhotoDest);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return new PhotoDestination();
            }
        }

        //une structure occupe-t-elle déjà exactement ces coordonnées ?
        public async Task<bool> CheckPosExist(double lat, double lon)
        {
            try
            {
                // Uses exact double equality, so 48.85 and 48.850001 count as different places.
                // This check is separate from creation; CreateStructure does not call it.
                return (await SupaClient.From<PositionGeo>().Get()).Models.Any(p => p.Latitude == lat && p.Longitude == lon);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        #endregion

        #region Création, modification, suppression des structures

        /// <summary>
        /// The lambda runs only after the position and photo rows exist, and it receives their new
        /// ids to write into the row before inserting it.
        /// </summary>
        public Task<bool> CreateInfra(Infrastructure infra, string imagePath, double lat, double lon)
        {
            return CreateStructure(imagePath, lat, lon, async (idPos, idPho) =>
            {
                infra.IdPositionGeo = idPos;
                infra.IdPhotoDestination = idPho;
                // The generated id is copied back onto the caller's object. A null Model throws
                // here, and CreateStructure then rolls back.
                infra.Id = (await SupaClient.From<Infrastructure>().Insert(infra)).Model.Id;
            });
        }

        public Task<bool> CreateSalle(Salle salle, string imagePath, double lat, double lon)
        {
            return CreateStructure(imagePath, lat, lon, async (idPos, idPho) =>
            {
                salle.IdPositionGeo = idPos;
                salle.IdPhotoDestination = idPho;
                // Same pattern as CreateInfra. Tag and Proprio are stored as the caller set them.
                salle.Id = (await SupaClient.From<Salle>().Insert(salle)).Model.Id;
            });
        }

        //typeIndex = index dans la liste de GetTypeSurface, donc id du type - 1
        public Task<bool> CreateSurface(Surface surface, string imagePath, int typeIndex, double lat, double lon)
        {
            return CreateStructure(imagePath, lat, lon, async (idPos, idPho) =>
            {
                // Example: the second picker entry has index 1, so the surface is stored with
                // IdTypeSurface 2.
                surface.IdTypeSurface = typeIndex + 1;
                surface.IdPositionGeo = idPos;
                surface.IdPhotoDestination = idPho;
                surface.Id = (await SupaClient.From<Surface>().Insert(surface)).Model.Id;
            });
        }

        /// <summary>
        /// Position row, uploaded photo and its row, then the structure row itself. If a step
        /// fails, what was already created is removed again and false is returned.
        /// </summary>
        private async Task<bool> CreateStructure(string imagePath, double lat, double lon, Func<int, int, Task> insertStructure)
        {
            // These start as null or empty so the catch can tell which steps finished and undo
            // only those.
            PositionGeo pos = null;
            PhotoDestination pho = null;
            string url = string.Empty;
            try
            {
                // A null Model makes the pos.Id access further down throw, which goes through the
                // same rollback path.
                pos = (await SupaClient.From<PositionGeo>().Insert(new PositionGeo { Latitude = lat, Longitude = lon })).Model;

                string path = imagePath;
                // No path, or the picker's placeholder name, falls back to a file copied from the
                // embedded default image.
                if (string.IsNullOrWhiteSpace(path) || path == NoPhotoChosen)
                    path = await GetDefaultImInfraPath(DefaultImResource);

                // Coordinates are formatted with the invariant culture, so 48.85 always reaches
                // the file name as "48.85" (cleaned to "48_85"), whatever the device culture.
                url = await SavePhotoAndReturnURL(path, lat.ToString(CultureInfo.InvariantCulture), lon.ToString(CultureInfo.InvariantCulture));
                // SavePhotoAndReturnURL signals failure with an empty string instead of throwing,
                // so the failure is turned into an exception here to start the rollback.
                if (string.IsNullOrEmpty(url))
                    throw new IOException("La photo n'a pas pu être envoyée : " + path);

                pho = (await SupaClient.From<PhotoDestination>().Insert(new PhotoDestination { CheminVersDestination = url })).Model;

                // The structure row is written last, so it always points at a position and a photo
                // that already exist.
                await insertStructure(pos.Id, pho.Id);
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);

                // on défait ce qui a déjà été créé
                try
                {
                    // Undoes the steps in reverse: first the photo row, then the uploaded file,
                    // then the position row. Each step runs only if it had been reached.
                    if (pho is not null)
                        await SupaClient.From<PhotoDestination>().Delete(pho);
                    if (!string.IsNullOrEmpty(url))
                        await DeletePhoto(url);
                    if (pos is not null)
                        await SupaClient.From<PositionGeo>().Delete(pos);
                }
                catch (Exception E2)
                {
                    // A failed cleanup is logged but not rethrown, so the method still returns
                    // false and some rows or files may remain.
                    ExceptionsHandler.LogException(E2);
                }
                return false;
            }
        }

        public async Task<bool> UpdateInfra(Infrastructure infra)
        {
            try
            {
                // As with UpdateAccount, an id missing from the table returns no rows and gives
                // false.
                return (await SupaClient.From<Infrastructure>().Update(infra)).Models.Count > 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        public async Task<bool> UpdateSalle(Salle salle)
        {
            try
            {
                // Only the salle row is updated; the position or photo of the room are changed
                // through UpdatePositionGeo and UpdatePhoto.
                return (await SupaClient.From<Salle>().Update(salle)).Models.Count > 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        public async Task<bool> UpdateSurf(Surface surface)
        {
            try
            {
                // Only the surface row is updated; a type picked from the picker has to be
                // converted to an id (index + 1) by the caller.
                return (await SupaClient.From<Surface>().Update(surface)).Models.Count > 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        public async Task<bool> UpdatePositionGeo(PositionGeo pos)
        {
            try
            {
                // Updates the coordinates in place, so every structure that points at this
                // position id moves with it.
                return (await SupaClient.From<PositionGeo>().Update(pos)).Models.Count > 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        public async Task<bool> UpdatePhoto(PhotoDestination photo)
        {
            try
            {
                // Une URL vide vient d'un envoi de photo raté : on ne l'enregistre pas.
                if (string.IsNullOrWhiteSpace(photo.CheminVersDestination))
                    return false;

                // Only the stored URL changes; the old file stays in the bucket unless the caller
                // removes it with DeletePhoto.
                return (await SupaClient.From<PhotoDestination>().Update(photo)).Models.Count > 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        /// <summary>
        /// Uploads the image to the photos bucket under a new name made of the coordinates and a
        /// timestamp (the file's extension kept) and returns its public URL, or empty on error.
        /// </summary>
        public async Task<string> SavePhotoAndReturnURL(string pathToImage, string lat, string lon)
        {
            try
            {
                // Every character other than an ASCII letter, a digit or '-' becomes '_'. For
                // example "-2.35" becomes "-2_35", so coordinates form a valid storage key.
                static string Clean(string value) =>
                    new string((value ?? string.Empty).Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '_').ToArray());

                string extension = Path.GetExtension(pathToImage);
                // The UTC timestamp goes down to 100-nanosecond ticks (21 digits), so two uploads
                // for the same coordinates still get different names.
                string name = $"{Clean(lat)}_{Clean(lon)}_{DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture)}{extension}";

                // The extension is compared in lower case, so ".JPG" maps to image/jpeg. An
                // unknown or missing extension is sent as application/octet-stream.
                string contentType = extension.ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".svg" => "image/svg+xml",
                    _ => "application/octet-stream"
                };

                var storage = SupaClient.Storage.From(Bucket);
                // With Upsert set to false, a name that already exists makes the upload throw, and
                // the method then returns an empty string.
                await storage.Upload(pathToImage, name, new Supabase.Storage.FileOptions { ContentType = contentType, Upsert = false });
                // The returned value is the public URL of the object. DeletePhoto later turns it
                // back into the object name.
                return storage.GetPublicUrl(name);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return string.Empty;
            }
        }

        //supprime du bucket le fichier d'une URL publique de photo
        public async Task<bool> DeletePhoto(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    return false;

                var storage = SupaClient.Storage.From(Bucket);
                // The public URL of an empty path is the bucket's URL prefix. Removing it from the
                // photo URL leaves the object name.
                string prefix = storage.GetPublicUrl(string.Empty);
                // Example: prefix + "48_85_-2_35_x.png?t=1" gives "48_85_-2_35_x.png". A URL with
                // another prefix falls back to the last segment of its path.
                string path = url.StartsWith(prefix, StringComparison.Ordinal)
                    ? url[prefix.Length..].Split('?')[0]
                    : Path.GetFileName(new Uri(url).LocalPath);

                if (string.IsNullOrWhiteSpace(path))
                    return false;

                // Unescaping turns an encoded name such as "a%20b.png" back into the stored "a
                // b.png". The result counts as success only if the storage call reports at least
                // one removed object.
                var removed = await storage.Remove(new List<string> { Uri.UnescapeDataString(path) });
                return removed.Count > 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        //copie l'image embarquée dans un fichier (une seule fois) et renvoie son chemin
        public async Task<string> GetDefaultImInfraPath(string resourceName)
        {
            try
            {
                // The copy is named after the resource itself, so every call with the same
                // resource reuses one file.
                string filePath = Path.Combine(FileSystem.Current.AppDataDirectory, resourceName);
                // Once the copy exists it is returned without being checked, so the embedded
                // stream is only read the first time.
                if (File.Exists(filePath))
                    return filePath;

                using var stream = typeof(SupaDataBase).Assembly.GetManifestResourceStream(resourceName)
                    ?? throw new FileNotFoundException("Ressource embarquée introuvable.", resourceName);

                // Écrit à côté puis renomme, pour ne jamais laisser un fichier à moitié copié.
                string tmpPath = filePath + ".tmp";
                using (var fileStream = File.Create(tmpPath))
                {
                    await stream.CopyToAsync(fileStream);
                }
                // The overwrite flag replaces a file left by an earlier attempt, so a retry after
                // a crash still succeeds.
                File.Move(tmpPath, filePath, true);

                return filePath;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes a Surface, Salle or Infrastructure (or its …Get form): its row, its position
        /// row, its photo row and the photo file.
        /// </summary>
        public async Task<bool> DeleteStructure(object structure)
        {
            try
            {
                // Each branch of the switch reads these ids before it deletes its row, so they
                // remain known for the dependent rows.
                int idPos;
                int idPho;
                switch (structure)
                {
                    case Surface surface:
                        idPos = surface.IdPositionGeo;
                        idPho = surface.IdPhotoDestination;
                        await SupaClient.From<Surface>().Delete(surface);
                        break;
                    case Salle salle:
                        idPos = salle.IdPositionGeo;
                        idPho = salle.IdPhotoDestination;
                        await SupaClient.From<Salle>().Delete(salle);
                        break;
                    case Infrastructure infra:
                        idPos = infra.IdPositionGeo;
                        idPho = infra.IdPhotoDestination;
                        await SupaClient.From<Infrastructure>().Delete(infra);
                        break;
                    default:
                        // Any other runtime type returns false before anything is deleted.
                        return false;
                }

                // The position is deleted through a new object that carries only the id, so no
                // read is needed first.
                await SupaClient.From<PositionGeo>().Delete(new PositionGeo { Id = idPos });

                // The photo row is read first because its URL is needed to remove the file from
                // the bucket.
                var photo = (await SupaClient.From<PhotoDestination>().Get()).Models.FirstOrDefault(p => p.Id == idPho);
                if (photo is not null)
                {
                    await SupaClient.From<PhotoDestination>().Delete(photo);
                    // DeletePhoto reports failure without throwing, so the result stays true even
                    // when the file could not be removed.
                    await DeletePhoto(photo.CheminVersDestination);
                }
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        #endregion

        #region Demandes et traitements

        private async Task<List<Demande>> GetAllDemandes()
        {
            // Loads the whole demande table; every request check below filters this list in
            // memory.
            return (await SupaClient.From<Demande>().Get()).Models;
        }

        private async Task<List<Traitement>> GetAllTraitements()
        {
            // Loads the whole traitement table; a request with no treatment row is the "waiting"
            // state.
            return (await SupaClient.From<Traitement>().Get()).Models;
        }

        //demandes acceptées (un traitement au verdict vrai) de cette salle
        private async Task<List<Demande>> GetAcceptedDemandes(int idStruct)
        {
            // A request counts as accepted when any of its treatments has a true verdict; refused
            // treatments are ignored here.
            var accepted = (await GetAllTraitements()).Where(t => t.Verdict).Select(t => t.IdDemande).ToHashSet();
            return (await GetAllDemandes()).Where(d => d.IdStruct == idStruct && accepted.Contains(d.Id)).ToList();
        }

        /// <summary>
        /// True when an account speaks for this owner and the owner is not the signed-in account's.
        /// </summary>
        public async Task<bool> CheckDemandeCanBeSent(string proprio)
        {
            try
            {
                // A null signed-in account throws on the next line; the exception is caught and
                // the method returns false.
                var me = SeConnecterViewModel.ConnectedAccount;
                // Sending to one's own owner name is refused before the accounts are even loaded.
                if (SameText(me.Proprietaire, proprio))
                    return false;

                // Requires another account that speaks for this owner, so an owner with no account
                // cannot receive requests.
                return (await GetComptes()).Any(c => SameText(c.Proprietaire, proprio) && c.IdCompte != me.IdCompte);
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        /// <summary>
        /// True when no accepted request for this room overlaps [start, end] (bounds included).
        /// The stored dates come from DateTime.ToString(), so they are read back with DateTime.Parse
        /// in the current culture.
        /// </summary>
        public async Task<bool> CheckDisponibilite(int idStruct, DateTime start, DateTime end)
        {
            try
            {
                foreach (var demande in await GetAcceptedDemandes(idStruct))
                {
                    // Any date that fails to parse throws. The catch then returns false, so the
                    // room is reported as busy.
                    DateTime debut = DateTime.Parse(demande.DateDebut);
                    DateTime fin = DateTime.Parse(demande.DateFin);
                    // The ranges overlap when each one starts before the other ends, bounds
                    // included. A booking from 10:00 to 12:00 blocks a request from 12:00 to
                    // 13:00, because 12:00 <= 12:00 and 13:00 >= 10:00.
                    if (start <= fin && end >= debut)
                        return false;
                }
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        //périodes acceptées de cette salle, en texte : "du ... au ..., du ... au ..."
        public async Task<string> GetOccupationPeriod(int idStruct)
        {
            try
            {
                // The dates are shown exactly as stored, without parsing. A room with no accepted
                // request gives an empty string, which is also the result on error.
                return string.Join(", ", (await GetAcceptedDemandes(idStruct)).Select(d => $"du {d.DateDebut} au {d.DateFin}"));
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return string.Empty;
            }
        }

        //le compte connecté a-t-il déjà une demande non traitée pour cette salle ?
        public async Task<bool> CheckDemandeAlreadyExist(int idStruct)
        {
            try
            {
                // Without a signed-in account this throws, and the method then reports that no
                // request exists.
                int idCompte = SeConnecterViewModel.ConnectedAccount.IdCompte;
                // Any treatment, accepted or refused, closes a request, so after a refusal the
                // same account can ask again.
                var treated = (await GetAllTraitements()).Select(t => t.IdDemande).ToHashSet();
                return (await GetAllDemandes()).Any(d => d.IdCompte == idCompte && d.IdStruct == idStruct && !treated.Contains(d.Id));
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        public async Task<bool> CreateDemande(Demande demande)
        {
            try
            {
                // The generated id is copied back onto the caller's request, as CreateAccount
                // does.
                var created = (await SupaClient.From<Demande>().Insert(demande)).Model;
                if (created is null)
                    return false;
                demande.Id = created.Id;
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        //demandes envoyées par ce compte
        public async Task<ObservableCollection<Demande>> GetDemandes(int idCompte)
        {
            try
            {
                // Includes requests in every state; CheckIfAcceptedOrRefused gives the state of
                // each one.
                return new ObservableCollection<Demande>((await GetAllDemandes()).Where(d => d.IdCompte == idCompte));
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return new ObservableCollection<Demande>();
            }
        }

        //demandes adressées au propriétaire du compte connecté et pas encore traitées
        public async Task<ObservableCollection<Demande>> GetDemandesToTrait()
        {
            try
            {
                // Requests are addressed by owner name, so NomCompteReceveur is compared with the
                // signed-in account's Proprietaire using SameText.
                string proprio = SeConnecterViewModel.ConnectedAccount.Proprietaire;
                var treated = (await GetAllTraitements()).Select(t => t.IdDemande).ToHashSet();
                return new ObservableCollection<Demande>((await GetAllDemandes())
                    .Where(d => SameText(d.NomCompteReceveur, proprio) && !treated.Contains(d.Id)));
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return new ObservableCollection<Demande>();
            }
        }

        /// <summary>
        /// 0 waiting (no treatment), 1 refused, 2 accepted.
        /// </summary>
        public async Task<int> CheckIfAcceptedOrRefused(Demande demande)
        {
            try
            {
                var traitements = (await GetAllTraitements()).Where(t => t.IdDemande == demande.Id).ToList();
                // An accepted verdict wins over any refusal. Example: treatments [false, true]
                // give 2, [false] gives 1, and none gives 0.
                if (traitements.Any(t => t.Verdict))
                    return 2;
                if (traitements.Count > 0)
                    return 1;
                return 0;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                // An error is reported as 0, the same as a request still waiting.
                return 0;
            }
        }

        public async Task<bool> CreateTraitement(Traitement traitement)
        {
            try
            {
                // Une demande ne reçoit qu'un seul verdict.
                if ((await GetAllTraitements()).Any(t => t.IdDemande == traitement.IdDemande))
                    return false;

                var created = (await SupaClient.From<Traitement>().Insert(traitement)).Model;
                if (created is null)
                    return false;
                // The generated IdTraitement is copied back so the caller holds the stored row's
                // id.
                traitement.IdTraitement = created.IdTraitement;
                return true;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        //traitements faits par ce compte
        public async Task<ObservableCollection<Traitement>> GetTraitement(int idCompte)
        {
            try
            {
                // Filters by the treating account's id, not by the owner, so treatments made by
                // other accounts of the same owner are not included.
                return new ObservableCollection<Traitement>((await GetAllTraitements()).Where(t => t.IdCompte == idCompte));
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return new ObservableCollection<Traitement>();
            }
        }

        #endregion
    }
}
