/*
 * Keeps an on-device SQLite copy of campus structures (surfaces, infrastructures, salles) and
 * their type, position and photo rows, filled from a Supabase backend. Every public read calls
 * Init first, which opens the connection and creates the tables on first use. UpdateLocalDb needs
 * internet: it fetches all six remote tables, deletes local structures that no longer exist
 * remotely, then inserts or overwrites each row. A new photo row starts out pointing at a default
 * image copied from an embedded resource. DownloadImLocallyAndReturnPath later caches the real
 * image and repoints that row at the downloaded file. Most methods log failures and return an
 * empty value instead of throwing.
 */
using SQLite;
using System.Collections.ObjectModel;
using System.Reflection;
using Supabase;
using GeoCampus.Models;
using GeoCampus.Handlers;

namespace GeoCampus.DBs
{
    /// <summary>
    /// The Supabase client is passed in by the caller, while the SQLite connection is created
    /// lazily inside the class, so constructing an instance does no I/O.
    /// </summary>
    public class GeoCampusLocalDB
    {
        /// <summary>
        /// Stays null until the first Init call, and that null check is the only thing that decides
        /// whether the connection must still be opened.
        /// </summary>
        private SQLiteAsyncConnection Database;
        /// <summary>
        /// Used only by UpdateLocalDb to read the remote tables; every read method works purely
        /// from the local SQLite file.
        /// </summary>
        private Supabase.Client SupaClient { get; set; }

        public GeoCampusLocalDB(Supabase.Client client)
        {
            SupaClient = client;
        }

        /// <summary>
        /// Only NetworkAccess.Internet counts as online, so constrained, local-only or unknown
        /// access all make both download paths behave as offline.
        /// </summary>
        public bool CheckInternet()
        {
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }

        /// <summary>
        /// Idempotent: once the connection exists it returns at once. Every method that touches
        /// Database must await it first, except DeleteDeletedFromDistantDB, which is only reached
        /// after UpdateLocalDb has awaited it.
        /// </summary>
        private async Task Init()
        {
            if (Database is not null)
                return;

            // The third argument is sqlite-net's storeDateTimeAsTicks flag, so DateTime columns
            // such as the infrastructure creation date are stored as ticks.
            Database = new SQLiteAsyncConnection(
                ConstantsDBInfos.DatabasePath,
                ConstantsDBInfos.Flags,
                true
                );

            // CreateTableAsync creates a table only when it is missing, so calling Init on an
            // existing database keeps the stored rows.
            await Database.CreateTableAsync<SurfaceLite>();
            await Database.CreateTableAsync<InfrastructureLite>();
            await Database.CreateTableAsync<SalleLite>();
            await Database.CreateTableAsync<TypeSurfaceLite>();
            await Database.CreateTableAsync<PositionGeoLite>();
            await Database.CreateTableAsync<PhotoDestinationLite>();
        }

        //Download photo for "structure" locally and return the path to this photo
        public async Task<string> DownloadImLocallyAndReturnPath(string url, PhotoDestinationLite pho)
        {
            // Returns the new local path after a fresh download and row update. It returns the
            // literal "exist" when the file is already cached, without touching the row. It
            // returns an empty string when offline, when the row update fails, or on any
            // exception, so callers must treat "exist" as a marker rather than a path.
            try
            {
                // Makes sure the shared default image is on disk before anything else; its
                // returned path is not used here.
                await GetDefaultImInfraPath();
                Uri uri = new Uri(url);
                string fileName = Path.GetFileName(uri.LocalPath);
                string dest = Path.GetFileName(pho.CheminVersDestination);
                string folderPath = FileSystem.AppDataDirectory + "/GeoCampusImages";
                string FilePath = Path.Combine(folderPath, fileName);
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every download.
                Directory.CreateDirectory(folderPath);

                if (CheckInternet() == true)
                {
                    // The cache check looks only at the file on disk, not at the photo row, so a
                    // file that already exists skips both the download and the row update.
                    if (File.Exists(FilePath) == false)
                    {
                        using (var httpclient = new HttpClient())
                        {
                            var image = await httpclient.GetByteArrayAsync(url);

                            using (var stream = new MemoryStream(image))
                            {
                                using (var filestream = File.Create(FilePath))
                                {
                                    await stream.CopyToAsync(filestream);

                                    // The row is repointed only after the bytes are fully copied,
                                    // so a failed download leaves the row on its previous path.
                                    pho.CheminVersDestination = FilePath;

                                    // UpdatePhotoDestinatioon reports false when no row has this
                                    // id, and the caller then gets an empty string even though the
                                    // file was written.
                                    if (await UpdatePhotoDestinatioon(pho) == true)
                                    {
                                        return FilePath;
                                    }
                                    else
                                    {
                                        return string.Empty;
                                    }

                                }
                            }
                        }
                    }
                    else
                    {
                        return "exist";
                    }
                }
                else
                {
                    // The reminder is shown on every call made while offline, not just once.
                    await Shell.Current.DisplayAlert("Rappel", "La photo d'une structure ne sera visible qu'une fois téléchargée lors de sa première ouverture en étant connecté à internet.", "OK");
                    return string.Empty;
                }
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return string.Empty;
            }
        }

        //get terrain name
        public async Task<string> GetTerrainName(int id)
        {
            // Unlike most readers here, there is no try block, so a failure in Init or in the
            // query reaches the caller.
            await Init();
            var ter = await Database.Table<TypeSurfaceLite>().Where(t => t.IdTypeSurface == id).FirstOrDefaultAsync();
            if (ter is not null)
            {
                return ter.NomTypeSurface;
            }

            // A missing type id yields the literal "Not found" rather than null, which callers can
            // show directly.
            return "Not found";
        }

        //get default image path, and copy it from the embedded resource if the file doesn't exist
        public async Task<string> GetDefaultImInfraPath()
        {
            // The embedded resource is copied only on the first call; later calls find default.png
            // and return its path without writing.
            try
            {
                string AppPath = FileSystem.Current.AppDataDirectory;
                string filePath = Path.Combine(AppPath, "default.png");

                if (File.Exists(filePath))
                    return filePath;

                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream("GeoCampus.Resources.Images.defaultim.png");
                using var fileStream = File.Create(filePath);
                await stream.CopyToAsync(fileStream);

                return filePath;
            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                // Callers compare photo paths against this result, so on failure the comparison is
                // made against an empty string.
                return string.Empty;
            }
        }

        //delete structures from local db that doesn't exist in the distant db anymore
        private async Task DeleteDeletedFromDistantDB(List<Surface> DistantSurfaces, List<Infrastructure> DistantInfras, List<Salle> DistantSalles)
        {
            try
            {
                // Photo rows that were never downloaded all share this one file, so the deletion
                // loops compare against it and never delete the shared default image.
                var pathToDefaultIm = await GetDefaultImInfraPath();


                //get local table row 
                List<SurfaceLite> localSurfaces = await Database.Table<SurfaceLite>().ToListAsync();
                List<InfrastructureLite> localInfras = await Database.Table<InfrastructureLite>().ToListAsync();
                List<SalleLite> localSalles = await Database.Table<SalleLite>().ToListAsync();


                //delete surface locally if doesn't exist on the db anymore
                foreach (var surf in localSurfaces)
                {
                    // A linear search of the remote list for each local row, so the cost grows
                    // with local rows times remote rows.
                    var FindSurfInDistant = DistantSurfaces.Where(s => s.Id == surf.Id).FirstOrDefault();

                    if (FindSurfInDistant is null)
                    {
                        // The photo row is read before it is deleted, because its stored path is
                        // the only record of which cached file to remove.
                        var pho = await Database.Table<PhotoDestinationLite>().Where(p => p.Id == surf.IdPhotoDestination).FirstOrDefaultAsync();

                        if (pho is not null && pho.CheminVersDestination != pathToDefaultIm)
                        {
                            // File.Delete does not throw when the file is already gone, so a
                            // cached image removed by hand does not stop the cleanup.
                            File.Delete(pho.CheminVersDestination);
                        }

                        // The photo and position rows go with the structure, matched by the ids
                        // the structure stores; the structure row is removed last.
                        await Database.Table<PhotoDestinationLite>().DeleteAsync(p => p.Id == surf.IdPhotoDestination);
                        await Database.Table<PositionGeoLite>().DeleteAsync(pg => pg.Id == surf.IdPositionGeo);

                        await Database.Table<SurfaceLite>().DeleteAsync(s => s.Id == surf.Id);
                    }
                }

                //delete salle locally if doesn't exist on the db anymore
                foreach (var salle in localSalles)
                {
                    // Same removal steps as for surfaces: cached photo file, photo row, position
                    // row, then the salle row.
                    var FindSalleInDistant = DistantSalles.Where(s => s.Id == salle.Id).FirstOrDefault();

                    if (FindSalleInDistant is null)
                    {
                        var pho = await Database.Table<PhotoDestinationLite>().Where(p => p.Id == salle.IdPhotoDestination).FirstOrDefaultAsync();

                        if (pho is not null && pho.CheminVersDestination != pathToDefaultIm)
                        {
                            File.Delete(pho.CheminVersDestination);
                        }

                        await Database.Table<PhotoDestinationLite>().DeleteAsync(p => p.Id == salle.IdPhotoDestination);
                        await Database.Table<PositionGeoLite>().DeleteAsync(pg => pg.Id == salle.IdPositionGeo);

                        await Database.Table<SalleLite>().DeleteAsync(s => s.Id == salle.Id);

                    }
                }

                //delete infrastructure locally if doesn't exist on the db anymore
                foreach (var infra in localInfras)
                {
                    // Same removal steps, applied to infrastructures.
                    var FindInfraInDistant = DistantInfras.Where(i => i.Id == infra.Id).FirstOrDefault();

                    if (FindInfraInDistant is null)
                    {
                        var pho = await Database.Table<PhotoDestinationLite>().Where(p => p.Id == infra.IdPhotoDestination).FirstOrDefaultAsync();

                        if (pho is not null && pho.CheminVersDestination != pathToDefaultIm)
                        {
                            File.Delete(pho.CheminVersDestination);
                        }

                        await Database.Table<PhotoDestinationLite>().DeleteAsync(p => p.Id == infra.IdPhotoDestination);
                        await Database.Table<PositionGeoLite>().DeleteAsync(pg => pg.Id == infra.IdPositionGeo);

                        await Database.Table<InfrastructureLite>().DeleteAsync(s => s.Id == infra.Id);
                    }
                }
            }
            catch (Exception)
            {
                // An error stops the remaining deletions and is handed on, so UpdateLocalDb logs it
                // and returns false.
                throw;
            }

        }

        /// <summary>
        /// Returns true only after all six tables are processed. It returns false when offline
        /// (after an alert) or on any exception (logged). Writes made before a failure are kept,
        /// because no transaction wraps the steps.
        /// </summary>
        public async Task<bool> UpdateLocalDb()
        {
            try
            {
                if (CheckInternet() == true)
                {
                    await Init();

                    //get distant db data
                    var tableSurface = await SupaClient.From<Surface>().Get();
                    // All six remote tables are fetched before any local change, so a failed fetch
                    // leaves the local database untouched.
                    var tableInfra = await SupaClient.From<Infrastructure>().Get();
                    var tableSalle = await SupaClient.From<Salle>().Get();
                    var tableTypeSurface = await SupaClient.From<TypeSurface>().Get();
                    var tablePosition = await SupaClient.From<PositionGeo>().Get();
                    var tablePhotoDest = await SupaClient.From<PhotoDestination>().Get();

                    // Deletion uses the lists just fetched: if the remote surface list comes back
                    // empty, every local surface, with its photo and position rows, is removed.
                    await DeleteDeletedFromDistantDB(tableSurface.Models, tableInfra.Models, tableSalle.Models);


                    //Surface
                    foreach (Surface surface in tableSurface.Models)
                    {
                        SurfaceLite s = new SurfaceLite()
                        {
                            Id = surface.Id,
                            Nom = surface.Nom,
                            Description = surface.Description,
                            IdTypeSurface = surface.IdTypeSurface,
                            IdPhotoDestination = surface.IdPhotoDestination,
                            IdPositionGeo = surface.IdPositionGeo
                        };

                        // Existence is checked by Id. Remote id 7 missing locally is inserted;
                        // otherwise the row is rewritten with UpdateAsync, so every mapped column
                        // takes the remote value.
                        var searchInLocalDb = await Database.Table<SurfaceLite>().Where(s => s.Id == surface.Id).FirstOrDefaultAsync();

                        if (searchInLocalDb is null)
                        {
                            await Database.InsertAsync(s);
                        }
                        else
                        {
                            await Database.UpdateAsync(s);
                        }
                    }

                    //Infra
                    foreach (Infrastructure infra in tableInfra.Models)
                    {
                        var i = new InfrastructureLite
                        {
                            Id = infra.Id,
                            Nom = infra.Nom,
                            Description = infra.Description,
                            DateCreationEcole = infra.DateCreationEcole,
                            NomDirigeant = infra.NomDirigeant,
                            IdPhotoDestination = infra.IdPhotoDestination,
                            IdPositionGeo = infra.IdPositionGeo
                        };

                        // Same insert-or-overwrite rule, keyed by the infrastructure Id.
                        var searchInLocalDb = await Database.Table<InfrastructureLite>().Where(i => i.Id == infra.Id).FirstOrDefaultAsync();

                        if (searchInLocalDb is null)
                        {
                            await Database.InsertAsync(i);
                        }
                        else
                        {
                            await Database.UpdateAsync(i);
                        }
                    }

                    //Salle
                    foreach (Salle salle in tableSalle.Models)
                    {
                        var s = new SalleLite
                        {
                            Id = salle.Id,
                            Nom = salle.Nom,
                            Description = salle.Description,
                            Proprio = salle.Proprio,
                            Contenance = salle.Contenance,
                            Disponibilite = salle.Disponibilite,
                            Tag = salle.Tag,
                            IdPhotoDestination = salle.IdPhotoDestination,
                            IdPositionGeo = salle.IdPositionGeo,
                        };

                        // Same insert-or-overwrite rule, keyed by the salle Id.
                        var searchInLocalDb = await Database.Table<SalleLite>().Where(s => s.Id == salle.Id).FirstOrDefaultAsync();

                        if (searchInLocalDb is null)
                        {
                            await Database.InsertAsync(s);
                        }
                        else
                        {
                            await Database.UpdateAsync(s);
                        }
                    }

                    //TypeSurface
                    foreach (TypeSurface typesurface in tableTypeSurface.Models)
                    {
                        var t = new TypeSurfaceLite
                        {
                            IdTypeSurface = typesurface.IdTypeSurface,
                            NomTypeSurface = typesurface.NomTypeSurface
                        };

                        // Type rows are matched on IdTypeSurface. The deletion pass never touches
                        // this table, so a type removed remotely stays in the local table.
                        var searchInLocalDb = await Database.Table<TypeSurfaceLite>().Where(t => t.IdTypeSurface == typesurface.IdTypeSurface).FirstOrDefaultAsync();

                        if (searchInLocalDb is null)
                        {
                            await Database.InsertAsync(t);
                        }
                        else
                        {
                            await Database.UpdateAsync(t);
                        }
                    }

                    //PositionGeo
                    foreach (PositionGeo pos in tablePosition.Models)
                    {
                        var p = new PositionGeoLite
                        {
                            Id = pos.Id,
                            Latitude = pos.Latitude,
                            Longitude = pos.Longitude,
                        };

                        // Positions are only added or overwritten here; local ones are removed
                        // only together with their structure.
                        var searchInLocalDb = await Database.Table<PositionGeoLite>().Where(p => p.Id == pos.Id).FirstOrDefaultAsync();

                        if (searchInLocalDb is null)
                        {
                            await Database.InsertAsync(p);
                        }
                        else
                        {
                            await Database.UpdateAsync(p);
                        }
                    }

                    //PhotoDestination
                    string PathToDefaultImg = await GetDefaultImInfraPath();
                    // A new photo row points at the default image until its photo is downloaded;
                    // an existing row keeps the local file it points at (the cached photo stays
                    // shown, and is deleted with its structure).
                    foreach (PhotoDestination pho in tablePhotoDest.Models)
                    {
                        var p = new PhotoDestinationLite
                        {
                            Id = pho.Id,
                            CheminVersDestination = PathToDefaultImg
                        };

                        var searchInLocalDb = await Database.Table<PhotoDestinationLite>().Where(p => p.Id == pho.Id).FirstOrDefaultAsync();

                        if (searchInLocalDb is null)
                        {
                            await Database.InsertAsync(p);
                        }
                        else
                        {
                            // The remote table supplies only the id, so without copying the stored
                            // path back the update would reset every downloaded photo to the
                            // default image.
                            p.CheminVersDestination = searchInLocalDb.CheminVersDestination;
                            await Database.UpdateAsync(p);
                        }
                    }
                    return true;
                }
                else
                {
                    // The alert and false return leave the local data exactly as it was.
                    await Shell.Current.DisplayAlert("Internet ?", "Vous semblez être hors ligne, la mise à jour des données géographiques nécessite un accès à internet.", "OK");
                    return false;
                }

            }
            catch (Exception e)
            {
                ExceptionsHandler.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// A thin wrapper around ExceptionsHandler.LogException, which some methods in this class
        /// call directly instead.
        /// </summary>
        private void SaveErrorToLog(Exception e)
        {
            ExceptionsHandler.LogException(e);
        }

        /// <summary>
        /// An unknown id returns null from FirstOrDefaultAsync, while an exception returns a blank
        /// PositionGeoLite, so callers see two different shapes for a missing position.
        /// </summary>
        public async Task<PositionGeoLite> GetPositionGeo(int idPos)
        {
            try
            {
                await Init();
                var pos = await Database.Table<PositionGeoLite>().Where(pos => pos.Id == idPos).FirstOrDefaultAsync();

                return pos;
            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                return new PositionGeoLite();
            }
        }

        /// <summary>
        /// The same two outcomes as GetPositionGeo: null for an unknown id, and an empty object
        /// after an error.
        /// </summary>
        public async Task<PhotoDestinationLite> GetPhotoDestinatioon(int idPhotoDest)
        {
            try
            {
                await Init();
                var pho = await Database.Table<PhotoDestinationLite>().Where(pho => pho.Id == idPhotoDest).FirstOrDefaultAsync();

                return pho;
            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                return new PhotoDestinationLite();
            }
        }

        /// <summary>
        /// UpdateAsync returns the number of rows changed, so 0 means no stored row matched this
        /// object and the method reports false.
        /// </summary>
        public async Task<bool> UpdatePhotoDestinatioon(PhotoDestinationLite pho)
        {

            try
            {
                await Init();
                int row = await Database.UpdateAsync(pho);

                if (row == 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                // The alert includes the full exception text, in addition to logging it.
                await Shell.Current.DisplayAlert("Erreur photo", $"Une erreur s'est produite lors de la mise a jour de la photo dans la base de données. \n{E}", "OK");
                return false;
            }
        }

        /// <summary>
        /// Matches names containing the query in any position, with NOCASE folding ASCII case. An
        /// empty query becomes "%%", which matches every non-null name. A % or _ typed by the user
        /// acts as a wildcard because it is passed through unescaped.
        /// </summary>
        public async Task<ObservableCollection<object>> GetStructures(string query)
        {
            try
            {
                await Init();

                var Reponse = await Database.QueryAsync<SurfaceLite>("SELECT * FROM surface WHERE Nom LIKE ? COLLATE NOCASE", $"%{query}%");
                var Reponse1 = await Database.QueryAsync<InfrastructureLite>("SELECT * FROM infrastructure WHERE Nom LIKE ? COLLATE NOCASE", $"%{query}%");
                var Reponse2 = await Database.QueryAsync<SalleLite>("SELECT * FROM salle WHERE Nom LIKE ? COLLATE NOCASE", $"%{query}%");

                // The results mix three types in one collection, ordered surfaces, then
                // infrastructures, then salles, so consumers must check each item's type.
                ObservableCollection<object> list = new ObservableCollection<object>();
                foreach (var i in Reponse)
                {
                    list.Add(i);
                }

                foreach (var i in Reponse1)
                {
                    list.Add(i);
                }

                foreach (var i in Reponse2)
                {
                    list.Add(i);
                }

                return list;
            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de votre recherche.", "OK");
                // On failure the user sees an alert and an empty list, which looks the same as a
                // search with no matches.
                return new ObservableCollection<object>();
            }

        }


        public async Task<List<InfrastructureLite>> GetInfras()
        {
            try
            {
                await Init();

                // Reads every infrastructure row with no filter or ordering; an error yields an
                // empty list.
                var data = await Database.QueryAsync<InfrastructureLite>("SELECT * FROM infrastructure");

                return data;

            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                return new List<InfrastructureLite>();
            }
        }


        public async Task<List<SalleLite>> GetSalles()
        {
            try
            {
                await Init();

                // Reads every salle row with no filter or ordering; an error yields an empty list.
                var data = await Database.QueryAsync<SalleLite>("SELECT * FROM salle");

                return data;

            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                return new List<SalleLite>();
            }
        }

        public async Task<List<SurfaceLite>> GetSurfaces()
        {
            try
            {
                await Init();

                // Reads every surface row with no filter or ordering; an error yields an empty
                // list.
                var data = await Database.QueryAsync<SurfaceLite>("SELECT * FROM surface");

                return data;

            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                return new List<SurfaceLite>();
            }
        }

        public async Task<List<string>> GetTypesSurfaces()
        {
            try
            {
                await Init();

                // Only the names are returned, in table order, so callers that need an id must
                // look it up again, for example through GetTerrainName's table.
                return (await Database.Table<TypeSurfaceLite>().ToListAsync()).Select(t => t.NomTypeSurface).ToList();

            }
            catch (Exception E)
            {
                SaveErrorToLog(E);
                return new List<string>();
            }
        }
    }
}
