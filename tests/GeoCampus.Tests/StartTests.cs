/*
 * Checks that the app opens on its home page with an offline map and markers, and that the flyout
 * leads to the login page and back. Each test starts the app through TestApp.Start, sends user
 * gestures as text commands with host.Run, and reads view models and the shell through host.OnUi.
 */
using GeoCampus.Models;
using GeoCampus.ViewModels;
using GeoCampus.Views;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using SQLite;
using Xunit;

namespace GeoCampus.Tests;

/// <summary>#2 and #3: the app starts on its map, and the host plays the screen and the finger.</summary>
public class StartTests
{
    [Fact]
    public void HomePageShowsTheOfflineMapAndOneMarkerPerStructureOnIt()
    {
        // The local callback fills the new app data folder before the host starts, so the app
        // finds this SQLite file already seeded when it opens.
        using var host = TestApp.Start(local: appData =>
        {
            using var db = new SQLiteConnection(Path.Combine(appData, "GeoCampus.db3"));
            db.CreateTables<PositionGeoLite, InfrastructureLite, SalleLite, SurfaceLite>();
            db.Insert(new PositionGeoLite { Id = 1, Latitude = TestApp.CentreLat, Longitude = TestApp.CentreLon });
            db.Insert(new PositionGeoLite { Id = 2, Latitude = TestApp.CentreLat + 300, Longitude = TestApp.CentreLon });
            // The expected names leave this row out, so the structure at CentreLon + 50000 must
            // get no marker on the map.
            db.Insert(new PositionGeoLite { Id = 3, Latitude = TestApp.CentreLat, Longitude = TestApp.CentreLon + 50000 });
            db.Insert(new InfrastructureLite { Id = 1, Nom = "FACULTE DES SCIENCES", DateCreationEcole = "2001-09-15T00:00:00Z", IdPositionGeo = 1 });
            db.Insert(new SalleLite { Id = 1, Nom = "AMPHI 1", Tag = "n/a", IdPositionGeo = 2 });
            db.Insert(new SurfaceLite { Id = 1, Nom = "STADE LOINTAIN", IdPositionGeo = 3 });
        });

        Assert.IsType<PagePrincipale>(host.CurrentPage);
        var names = host.OnUi(() =>
        {
            var map = ((PagePrincipalViewModel)host.CurrentPage.BindingContext).DisplayedMap;
            Assert.Contains(map.Layers, layer => layer is TileLayer);
            var points = (MemoryLayer)map.Layers.Single(layer => layer.Name == "Points");
            // Each feature carries its model under "struct". The names are sorted so that the
            // assertion does not depend on feature order.
            return points.GetFeatures(points.Extent, 1).Select(f => f["struct"] switch
            {
                InfrastructureLite i => i.Nom,
                SalleLite s => s.Nom,
                SurfaceLite s => s.Nom,
                _ => null
            }).OrderBy(n => n).ToList();
        });
        Assert.Equal(["AMPHI 1", "FACULTE DES SCIENCES"], names);
    }

    [Fact]
    public void FlyoutOpensTheLoginPageAndBackReturnsToTheMap()
    {
        using var host = TestApp.Start();

        Assert.Contains("Se Connecter", host.Run("menu"));
        Assert.Contains("CONNEXION", host.Run("tap Se Connecter"));
        Assert.IsType<SeConnecter>(host.CurrentPage);

        host.Run("back");
        Assert.IsType<PagePrincipale>(host.CurrentPage);
        // After going back, the shell must still show the flyout menu.
        Assert.Equal(FlyoutBehavior.Flyout, host.OnUi(() => host.Shell.FlyoutBehavior));
    }
}
