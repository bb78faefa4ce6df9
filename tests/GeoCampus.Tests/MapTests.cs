/*
 * Checks the home page map end to end through the scripted host: updating the local SQLite copy
 * from the server database, search, place details with their photo cache, taps on pins,
 * navigation, the device position and zoom. Server rows are seeded with TestApp helpers before
 * start-up, then copied by the update button; the local copy is read back with sqlite-net and the
 * view model through OnUi. Places are placed by adding offsets to the centre constants, and those
 * offsets are map metres, while "gps" commands take degrees. Most tests must run Update and
 * dismiss its alert before the map has any place to tap.
 */
using GeoCampus.Host;
using GeoCampus.Models;
using GeoCampus.ViewModels;
using GeoCampus.Views;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Geometries;
using SQLite;
using Xunit;

namespace GeoCampus.Tests;

/// <summary>#4: the public map of the home page (update, search, details, navigation, my position, zoom).</summary>
public class MapTests
{
    /// <summary>
    /// Map centre; TestApp.AddSalle and the "maptap" command take map coordinates, so Lat + 300 is
    /// 300 m north of it.
    /// </summary>
    private const double Lat = TestApp.CentreLat, Lon = TestApp.CentreLon;
    private const string Fac = "FACULTE DES SCIENCES";

    /// <summary>
    /// Reads the page's view model from the host's services on the UI thread, so its map and flags
    /// can be read while the app runs.
    /// </summary>
    private static T Vm<T>(AppHost host, Func<PagePrincipalViewModel, T> read) =>
        host.OnUi(() => read(host.Services.GetRequiredService<PagePrincipalViewModel>()));

    /// <summary>
    /// Opens the app's local database file directly; the using closes it again before the app's
    /// next command.
    /// </summary>
    private static List<T> Local<T>(AppHost host) where T : new()
    {
        using var db = new SQLiteConnection(Path.Combine(host.Device.AppDataDirectory, "GeoCampus.db3"));
        return db.Table<T>().ToList();
    }

    /// <summary>The update button, confirmed; returns the title of the alert that answers it.</summary>
    private static string Update(AppHost host)
    {
        // The button first asks for confirmation; "yes" starts the copy, and the alert raised next
        // (success or no internet) is what the caller checks, then dismisses.
        host.Run("tap updatedb.png");
        Assert.Equal("Confirmation", host.OpenAlert?.Title);
        host.Run("yes");
        return host.OpenAlert?.Title;
    }

    /// <summary>
    /// Reads a place's photo address from the server database: the table name is put into the SQL
    /// text, so it must be one of the place tables, and the id goes in as parameter $1.
    /// </summary>
    private static string PhotoUrl(string table, int id) =>
        (string)TestApp.Exec($"SELECT p.cheminversdestination FROM photodestination p JOIN {table} s ON s.idphotodestination = p.idphotodestination WHERE s.id{table} = $1", id);

    /// <summary>
    /// Where the app keeps a downloaded photo: the file name of the address path inside
    /// GeoCampusImages, so an address ending in /photos/a.jpg gives …/GeoCampusImages/a.jpg.
    /// </summary>
    private static string Cached(AppHost host, string url) =>
        Path.Combine(host.Device.AppDataDirectory, "GeoCampusImages", Path.GetFileName(new Uri(url).LocalPath));

    /// <summary>Deletes a place as the admin pages do: its row, its position and its photo row.</summary>
    private static void Delete(string table, int id)
    {
        // The place row is deleted last, because the first two statements find the position and
        // the photo through it; deleting it first would leave them behind.
        TestApp.Exec($"DELETE FROM positiongeo WHERE idpositiongeo = (SELECT idpositiongeo FROM {table} WHERE id{table} = $1)", id);
        TestApp.Exec($"DELETE FROM photodestination WHERE idphotodestination = (SELECT idphotodestination FROM {table} WHERE id{table} = $1)", id);
        TestApp.Exec($"DELETE FROM {table} WHERE id{table} = $1", id);
    }

    /// <summary>
    /// Null unless the detail image is a file source; for a file source it is the path of the file
    /// shown.
    /// </summary>
    private static string ShownPhoto(AppHost host) => Vm(host, vm => (vm.PathToImageDetail as FileImageSource)?.File);

    [Fact]
    public void UpdateCopiesNewChangedAndDeletedPlacesWithTheirPhotoAndOfflineKeepsTheLocalData()
    {
        // Ids filled in by the seeding callback and used later to change and delete those rows on
        // the server.
        int salle = 0, surface = 0;
        using var host = TestApp.Start(() =>
        {
            TestApp.AddInfra(Fac, Lat, Lon);
            salle = TestApp.AddSalle("AMPHI 1", Lat + 300, Lon, Fac, 300);
            surface = TestApp.AddSurface("STADE", Lat, Lon - 200, 4);
        });

        // Three places give three positions; the type table is checked separately because it is
        // copied in full and not only for the seeded surface.
        Assert.Equal("Succès", Update(host));
        Assert.Contains("Points (3)", host.Run("yes"));
        Assert.Equal(3, Local<PositionGeoLite>(host).Count);
        Assert.Equal(5, Local<TypeSurfaceLite>(host).Count);
        host.Run($"maptap {Lon - 200} {Lat}"); // the surface's photo is cached when it is opened
        host.Run("back");
        var stadePhoto = Cached(host, PhotoUrl("surface", surface));
        Assert.True(File.Exists(stadePhoto));

        TestApp.Exec("UPDATE salle SET nom = 'AMPHI 2', contenance = 250 WHERE idsalle = $1", salle);
        // One place renamed and one deleted on the server; the second update must carry both into
        // the local copy.
        Delete("surface", surface);
        Assert.Equal("Succès", Update(host));
        Assert.Contains("Points (2)", host.Run("yes"));
        var room = Assert.Single(Local<SalleLite>(host));
        Assert.Equal(("AMPHI 2", 250), (room.Nom, room.Contenance));
        Assert.Empty(Local<SurfaceLite>(host));
        Assert.Equal(2, Local<PositionGeoLite>(host).Count);
        // The surface's photo row leaves with it, and its cached file is removed from disk too.
        Assert.Equal(2, Local<PhotoDestinationLite>(host).Count);
        Assert.False(File.Exists(stadePhoto));

        TestApp.Exec("UPDATE salle SET nom = 'AMPHI 3' WHERE idsalle = $1", salle);
        // With the network off, the update stops at the "Internet ?" alert and the local data
        // keeps the earlier name, not the one changed on the server afterwards.
        host.Run("offline");
        Assert.Equal("Internet ?", Update(host));
        host.Run("yes");
        host.Run("yes");
        Assert.Equal("AMPHI 2", Assert.Single(Local<SalleLite>(host)).Nom);
    }

    [Fact]
    public void SearchListsTheLocalPlacesWhoseNameHoldsTheTextInAnyCaseAndEmptyTextClearsIt()
    {
        // The local database is built before start-up with the same tables the app uses, so search
        // works here without any update.
        using var host = TestApp.Start(local: appData =>
        {
            using var db = new SQLiteConnection(Path.Combine(appData, "GeoCampus.db3"));
            db.CreateTables<PositionGeoLite, InfrastructureLite, SalleLite, SurfaceLite>();
            db.Insert(new PositionGeoLite { Id = 1, Latitude = Lat, Longitude = Lon });
            db.Insert(new InfrastructureLite { Id = 1, Nom = "Grand Amphi", DateCreationEcole = "2001-09-15T00:00:00Z", IdPositionGeo = 1 });
            db.Insert(new SalleLite { Id = 1, Nom = "AMPHI 1", Tag = "n/a", IdPositionGeo = 1 });
            db.Insert(new SalleLite { Id = 2, Nom = "SALLE 2", Tag = "n/a", IdPositionGeo = 1 });
            db.Insert(new SurfaceLite { Id = 1, Nom = "STADE", IdPositionGeo = 1 });
        });
        host.Run("offline"); // the search reads the local database only

        // "amph" matches "Grand Amphi" and "AMPHI 1" whatever their case, but not "SALLE 2" or
        // "STADE", so two results are listed.
        var screen = host.Run("type 1 amph");
        Assert.Contains("list: 2 item(s)", screen);
        Assert.Contains("[6] Grand Amphi", screen);
        Assert.Contains("[7] AMPHI 1", screen);
        Assert.Equal(2, Vm(host, vm => vm.NumberOfSearchResults));

        // Empty text empties the list, shows the no-result message and sets the count back to 0.
        screen = host.Run("type 1 ");
        Assert.Contains("list: (empty)", screen);
        Assert.Contains("Aucun résultat...", screen);
        Assert.Equal(0, Vm(host, vm => vm.NumberOfSearchResults));

        host.Run("type 1 AmPh");
        // A tap 20 km east, away from the search bar and from every pin, hides the result list.
        Assert.DoesNotContain("list:", host.Run($"maptap {Lon + 20000} {Lat}")); // leaving the bar hides the list
    }

    [Fact]
    public void DetailsShowTheFieldsOfEachKindAndThePhotoDownloadedOnceOrTheDefaultOffline()
    {
        int salle = 0, labo = 0;
        using var host = TestApp.Start(() =>
        {
            TestApp.AddInfra(Fac, Lat, Lon, "M. LE DOYEN", "2001-09-15T00:00:00Z");
            salle = TestApp.AddSalle("AMPHI 1", Lat + 300, Lon, Fac, 300);
            labo = TestApp.AddSalle("LABO CHIMIE", Lat - 300, Lon, Fac, 30, "Laboratoire");
            TestApp.AddSurface("STADE", Lat, Lon - 300, 4);
        });
        // Update must run and its alert be dismissed before the places exist on the map.
        Update(host);
        host.Run("yes");

        host.Run("type 1 amph");
        var screen = host.Run("select 6");
        Assert.StartsWith("=== DetailStructureInListLite (popup) ===", screen);
        // Carriage returns are dropped so that the expected label and value lines match on any
        // line ending.
        Assert.Contains("Propriétaire :\n" + Fac + "\nContenance :\n300\n", screen.Replace("\r", ""));
        var cached = Cached(host, PhotoUrl("salle", salle));
        Assert.Contains("image " + cached, screen);
        Assert.Equal(cached, ShownPhoto(host));
        Assert.True(File.Exists(cached));
        // Opening the details downloads the photo into the cache and stores the cached path in the
        // local photo row.
        Assert.Contains(Local<PhotoDestinationLite>(host), p => p.CheminVersDestination == cached);
        // Back recentres the map on the room; the 0.# format rounds both coordinates to one
        // decimal as the host prints them.
        Assert.Contains($"centre {Lon:0.#} {Lat + 300:0.#}", host.Run("back"));

        host.Run("type 1 fac");
        screen = host.Run("select 6").Replace("\r", "");
        // The ISO date from the server is shown as day/month/year.
        Assert.Contains("Dirigeant :\nM. LE DOYEN\nDate de création :\n15/09/2001\n", screen);
        host.Run("back");

        // Removing the server's copy of the photo proves that the second opening reads the cached
        // file instead of downloading again.
        File.Delete(Path.Combine(TestApp.StorageDir, "photos", Path.GetFileName(cached))); // a second opening uses the file
        host.Run($"maptap {Lon} {Lat + 300}");
        Assert.Equal(cached, ShownPhoto(host));
        host.Run("back");

        Assert.Contains("Type de surface :\nTerrain de basketball\n", host.Run($"maptap {Lon - 300} {Lat}").Replace("\r", ""));
        host.Run("back");

        // Offline, the details open behind a "Rappel" alert, then show the default image; the
        // laboratory's photo was never downloaded, so no cached file exists for it.
        host.Run("offline");
        host.Run($"maptap {Lon} {Lat - 300}");
        Assert.Equal("Rappel", host.OpenAlert?.Title);
        screen = host.Run("yes").Replace("\r", "");
        Assert.Contains("Contenance :\n30\nType de salle :\nLaboratoire\n", screen);
        Assert.Equal(Path.Combine(host.Device.AppDataDirectory, "default.png"), ShownPhoto(host));
        Assert.False(File.Exists(Cached(host, PhotoUrl("salle", labo))));
    }

    [Fact]
    public void ATapOpensThePlaceWhosePinIsDrawnThereAndTheNearestOfTwo()
    {
        using var host = TestApp.Start(() =>
        {
            TestApp.AddInfra(Fac, Lat, Lon);
            TestApp.AddSurface("STADE", Lat - 60, Lon); // 60 m (≈ 6 px) au sud : les épingles se recouvrent
        });
        Update(host);
        host.Run("yes");
        // Returns the page title line and the third screen line, where the place name appears, and
        // closes a popup so that the next tap starts from the map.
        string Tap(double lon, double lat)
        {
            var screen = host.Run($"maptap {lon} {lat}").Replace("\r", "").Split('\n');
            if (screen[0].EndsWith("(popup) ===")) host.Run("back");
            return screen[0] + "|" + screen[2];
        }

        Assert.Equal("=== DetailStructureInListLite (popup) ===|" + Fac, Tap(Lon, Lat));
        Assert.Equal("=== DetailStructureInListLite (popup) ===|STADE", Tap(Lon, Lat - 60));
        // 200 m north of the building still opens it, because its pin is drawn above the point.
        Assert.Equal("=== DetailStructureInListLite (popup) ===|" + Fac, Tap(Lon, Lat + 200)); // sur l'épingle (≈ 21 px)
        // 150 m south of the stadium hits no pin and the map page stays shown.
        Assert.StartsWith("=== PagePrincipale ===", Tap(Lon, Lat - 60 - 150));
        Assert.StartsWith("=== PagePrincipale ===", Tap(Lon + 500, Lat));
    }

    /// <summary>The route drawn on the map (the last non-empty line layer), or null.</summary>
    private static LineString Route(AppHost host) => Vm(host, vm => vm.DisplayedMap.Layers.OfType<MemoryLayer>()
        .Where(l => l.Name == "LineLayer").Select(l => (LineString)((GeometryFeature)l.Features.First()).Geometry)
        .LastOrDefault(line => !line.IsEmpty));

    [Fact]
    public void NavigationDrawsTheRouteTrimsItAndTurnsTheArrowWhileWalkingUntilArrival()
    {
        // the room at lon 13.546677, lat 7.419956 ; the walk starts south-west of it
        using var host = TestApp.Start(() => TestApp.AddSalle("AMPHI 1", Lat + 300, Lon, Fac));
        // Kept as one command so that the room's details can be reopened after each navigation
        // stops.
        var room = $"maptap {Lon} {Lat + 300}";
        Update(host);
        host.Run("yes");
        host.Run(room);

        host.Run("offline");
        host.Run("tap S'Y RENDRE");
        Assert.Contains("nécessite un accès à internet", host.OpenAlert?.Message);
        host.Run("yes");
        host.Run("online");
        host.Run("tap S'Y RENDRE"); // no GPS fix yet
        Assert.Equal("GPS désactivé", host.OpenAlert?.Title);
        host.Run("no");
        Assert.False(Vm(host, vm => vm.IsNavigating));

        // Degrees, south-west of the room, which lies at the coordinates given in the comment
        // above.
        host.Run("gps 13.5450 7.4160");
        host.Run(room);
        // Starting navigation closes the details popup and returns to the map with the route and
        // the stop button.
        var screen = host.Run("tap S'Y RENDRE");
        Assert.IsType<PagePrincipale>(host.CurrentPage);
        Assert.Contains("LineLayer (2)", screen);
        Assert.Contains("ARRÊTER LA NAVIGATION", screen);
        host.Run("tap ARRÊTER LA NAVIGATION");
        Assert.Null(Route(host));
        Assert.False(Vm(host, vm => vm.IsNavigating));

        host.Run(room);
        host.Run("tap S'Y RENDRE");
        Assert.True(Vm(host, vm => vm.IsNavigating));
        // The walk starts here; each new fix must drop the points already passed, so the count
        // shrinks.
        var start = Route(host).NumPoints;
        host.Run("gps 13.5460 7.4160");
        var arrow = Vm(host, vm => vm.ArrowHead);
        Assert.True(Route(host).NumPoints < start);
        // The fix near the room removes more than ten points and turns the arrow, so the arrow
        // differs from its first value.
        host.Run("gps 13.54668 7.4185");
        Assert.True(Route(host).NumPoints < start - 10);
        Assert.NotEqual(arrow, Vm(host, vm => vm.ArrowHead));

        screen = host.Run("gps 13.54668 7.4198"); // 17 m from the room
        Assert.Contains("[vibration]", screen);
        Assert.Equal("Vous êtes arrivé à destination.", host.OpenAlert?.Message);
        host.Run("yes");
        Assert.Null(Route(host));
        Assert.False(Vm(host, vm => vm.IsNavigating));
        host.Run("tap mylocation.png"); // tracking, started by the navigation, stops (the geolocator outlives the app here)
        Assert.False(Vm(host, vm => vm.IsShowingLocation));
    }

    /// <summary>
    /// The single point of the "Location" layer; null when that layer is absent, since
    /// SingleOrDefault then gives null and ?. stops there.
    /// </summary>
    private static MPoint Location(AppHost host) => Vm(host, vm =>
        ((PointFeature)((MemoryLayer)vm.DisplayedMap.Layers.SingleOrDefault(l => l.Name == "Location"))?.Features.Single())?.Point);

    /// <summary>
    /// The viewport centre in map metres, for comparing with positions converted by AssertAt.
    /// </summary>
    private static MPoint Centre(AppHost host) => Vm(host, vm => new MPoint(vm.DisplayedMap.Navigator.Viewport.CenterX, vm.DisplayedMap.Navigator.Viewport.CenterY));

    /// <summary>The device position (degrees) is shown there (map metres, within 1 m).</summary>
    private static void AssertAt(double lon, double lat, MPoint shown)
    {
        Assert.NotNull(shown);
        // Degrees are projected to spherical Mercator metres before the distance is taken, so 1 is
        // one map metre.
        Assert.True(SphericalMercator.FromLonLat(lon, lat).ToMPoint().Distance(shown) < 1, $"{shown} is not at {lon} {lat}");
    }

    [Fact]
    public void MyPositionFollowsTheDeviceUntilASecondTapOrAPositionOffTheMap()
    {
        using var host = TestApp.Start();
        host.Run("offline"); // the position needs no internet

        // With no fix yet, tracking cannot start; "no" declines the GPS alert and the map stays as
        // it was.
        host.Run("tap mylocation.png");
        Assert.Equal("GPS désactivé", host.OpenAlert?.Title);
        host.Run("no");

        host.Run("gps 13.5470 7.4170");
        host.Run("tap mylocation.png");
        Assert.True(Vm(host, vm => vm.IsShowingLocation));
        AssertAt(13.5470, 7.4170, Location(host));
        AssertAt(13.5470, 7.4170, Centre(host));
        host.Run("gps 13.5475 7.4175");
        AssertAt(13.5475, 7.4175, Location(host));
        host.Run("tap mylocation.png");
        Assert.False(Vm(host, vm => vm.IsShowingLocation));
        Assert.Null(Location(host));

        host.Run("tap mylocation.png");
        Assert.True(Vm(host, vm => vm.IsShowingLocation));
        host.Run("gps 13.80 7.80"); // off the map: tracking stops, the map stays on the campus
        Assert.False(Vm(host, vm => vm.IsShowingLocation));
        Assert.Null(Location(host));
        // The map stays centred on the last position shown before the fix off the map.
        AssertAt(13.5475, 7.4175, Centre(host));
        host.Run("gps 13.5470 7.4170");
        host.Run("tap mylocation.png"); // the next start centres on its first fix again
        AssertAt(13.5470, 7.4170, Centre(host));
        host.Run("tap mylocation.png");
        Assert.False(Vm(host, vm => vm.IsShowingLocation));
    }

    [Fact]
    public void ZoomButtonsZoomInAndOutOneStep()
    {
        using var host = TestApp.Start();
        host.Run("offline");
        // Resolution is map units per pixel, so a zoom-in step halves it.
        var resolution = Vm(host, vm => vm.DisplayedMap.Navigator.Viewport.Resolution);

        host.Run("tap zoomplus.png");
        var zoomedIn = Vm(host, vm => vm.DisplayedMap.Navigator.Viewport.Resolution);
        // The 1.9 to 2.1 bounds allow a factor of two with some margin: a resolution of 4 must end
        // between about 1.90 and 2.11.
        Assert.InRange(zoomedIn, resolution / 2.1, resolution / 1.9);
        host.Run("tap zoomminus.png");
        Assert.InRange(Vm(host, vm => vm.DisplayedMap.Navigator.Viewport.Resolution), zoomedIn * 1.9, zoomedIn * 2.1);
    }

    [Fact]
    public void APhotoCachedBeforeAnUpdateIsStillShownAfterItAndDeletedWithItsPlace()
    {
        int salle = 0;
        using var host = TestApp.Start(() => salle = TestApp.AddSalle("AMPHI 1", Lat, Lon, Fac));
        Update(host);
        host.Run("yes");
        // Opening the details caches the photo; back returns to the map before the next update.
        host.Run($"maptap {Lon} {Lat}");
        host.Run("back");
        var cached = Cached(host, PhotoUrl("salle", salle));

        // A second update must not replace the stored cached path with the server address.
        Update(host);
        host.Run("yes");
        host.Run($"maptap {Lon} {Lat}");
        Assert.Equal(cached, ShownPhoto(host));
        host.Run("back");

        // After the place is deleted on the server, the next update removes its cached photo file
        // from disk.
        Delete("salle", salle);
        Update(host);
        host.Run("yes");
        Assert.False(File.Exists(cached));
    }
}
