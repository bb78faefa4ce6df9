using GeoCampus.Host;
using GeoCampus.ViewModels;
using GeoCampus.Views;
using Xunit;

namespace GeoCampus.Tests;

/// <summary>#6: the university admin registers, modifies, deletes and lists the structures.</summary>
public class StructureTests
{
    private const double Lat = TestApp.CentreLat, Lon = TestApp.CentreLon;

    /// <summary>The number of the element shown with this text, placeholder, value or type name.</summary>
    private static int At(AppHost host, string text) => host.Targets.First(t => t.Text == text
        || (t.Element is InputView input && input.Text == text) || t.Element.GetType().Name == text).Number;

    /// <summary>Types, picks or dates each "field=value" as a user does (form fields: nothing to wait for).</summary>
    private static void Fill(AppHost host, params string[] fields)
    {
        var quiet = host.QuietPeriod;
        host.QuietPeriod = TimeSpan.FromMilliseconds(50);
        foreach (var field in fields)
        {
            var (name, value) = (field[..field.IndexOf('=')], field[(field.IndexOf('=') + 1)..]);
            var target = host.Targets.First(t => t.Number == At(host, name));
            host.Run($"{target.Kind switch { "picker" => "pick", "date" => "date", _ => "type" }} {target.Number} {value}");
        }
        host.QuietPeriod = quiet;
    }

    /// <summary>Searches the modify page for the text and selects the structure of this name; returns the filled form.</summary>
    private static string Select(AppHost host, string query, string nom)
    {
        Fill(host, "SearchBar=" + query);
        host.Run("tap " + At(host, "SearchBar"));
        return host.Run("select " + At(host, nom));
    }

    private static AppHost Open(string page, Action arrange = null)
    {
        var host = TestApp.Start(arrange);
        TestApp.LogIn(host, TestApp.AdminUMail, TestApp.AdminUPass);
        host.Run("tap gestinfra.png");
        host.Run("tap " + page);
        return host;
    }

    private static string StoredFile(string url) => Path.Combine(TestApp.StorageDir, "photos", Path.GetFileName(new Uri(url).LocalPath));

    private static string PhotoOf(string table, string nom) => (string)TestApp.Exec(
        $"SELECT p.cheminversdestination FROM {table} s JOIN photodestination p ON p.idphotodestination = s.idphotodestination WHERE s.nom = $1", nom);

    [Fact]
    public void RegisterCreatesEachKindWithItsPositionAndPhoto()
    {
        using var host = Open("enregistinfra.png", () => TestApp.AddInfra("FACULTE DES LETTRES", Lat + 500, Lon));
        const string Type = "Choisissez le type de l'infrastructure", Nom = "Entrez le nom de l'infrastructure";
        var desc = host.Targets.First(t => t.Element is Editor).Text;

        Fill(host, Type + "=0", Nom + "=Faculte des sciences", desc + "=Sciences", "DatePicker=2001-09-15",
            "Entrez le nom de son dirigeant=jean dupont", "Latitude=" + Lat, "Longitude=" + Lon);
        Assert.Contains("Êtes-vous sûr de vouloir enregistrer cette Ecole / Faculté / Administration ?", host.Run("tap ENREGISTRER"));
        Assert.Contains("a bien été enregistrée.", host.Run("yes"));
        host.Run("yes");

        Fill(host, Type + "=1", Nom + "=Amphi 300", desc + "=Grand amphi", "Son propriétaire=FACULTE DES LETTRES",
            "Contenance=300", "Latitude=" + (Lat + 100), "Longitude=" + Lon);
        host.Run("file " + TestApp.RepoFile("src/Resources/Images/photosallelist.jpg"));
        Assert.Contains("photosallelist.jpg", host.Run("tap 1"));
        host.Run("tap ENREGISTRER");
        Assert.Contains("Cette Salle a bien été enregistrée.", host.Run("yes"));
        host.Run("yes");

        Fill(host, Type + "=2", Nom + "=Bibliotheque", desc + "=Livres", "Son propriétaire=FACULTE DES LETTRES",
            "Contenance=80", "Type de salle=Bibliothèque", "Latitude=" + (Lat + 200), "Longitude=" + Lon);
        host.Run("tap ENREGISTRER");
        Assert.Contains("Cette Salle particulière a bien été enregistrée.", host.Run("yes"));
        host.Run("yes");

        Fill(host, Type + "=3", Nom + "=Stade", desc + "=Le stade", "Qu’y a-t-il sur cette surface ?=Terrain de volleyball",
            "Latitude=" + (Lat + 300), "Longitude=" + Lon);
        host.Run("tap ENREGISTRER");
        Assert.Contains("Cette Surface a bien été enregistrée.", host.Run("yes"));
        var form = host.Run("yes");

        Assert.DoesNotContain("Stade", form);
        Assert.Equal(-1, host.OnUi(() => ((EnregistrerInfraViewModel)host.CurrentPage.BindingContext).SelectedTypeIndex));
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM infrastructure WHERE nom = 'FACULTE DES SCIENCES' AND nomdirigeant = 'JEAN DUPONT' AND datecreationecole = '2001-09-15T00:00:00Z'"));
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM salle WHERE nom = 'AMPHI 300' AND proprio = 'FACULTE DES LETTRES' AND contenance = 300 AND tag = 'n/a'"));
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM salle WHERE nom = 'BIBLIOTHEQUE' AND contenance = 80 AND tag = 'Bibliothèque'"));
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM surface s JOIN positiongeo p ON p.idpositiongeo = s.idpositiongeo WHERE s.nom = 'STADE' AND s.idtypesurface = 2 AND p.latitude = $1", Lat + 300));
        Assert.Equal(5, TestApp.Count("SELECT count(*) FROM positiongeo"));
        var roomPhoto = PhotoOf("salle", "AMPHI 300");
        Assert.EndsWith(".jpg", roomPhoto);
        Assert.Equal(File.ReadAllBytes(TestApp.RepoFile("src/Resources/Images/photosallelist.jpg")), File.ReadAllBytes(StoredFile(roomPhoto)));
        Assert.True(File.Exists(StoredFile(PhotoOf("surface", "STADE"))));
    }

    [Fact]
    public void RegisterRefusesMissingFieldsNonWholeCapacityUnreadableOffMapOrOccupiedCoordinatesAndNonImages()
    {
        using var host = Open("enregistinfra.png", () => TestApp.AddInfra("FACULTE DES LETTRES", Lat, Lon));
        var desc = host.Targets.First(t => t.Element is Editor).Text;
        Fill(host, "Choisissez le type de l'infrastructure=1", "Entrez le nom de l'infrastructure=Amphi", desc + "=Grand amphi",
            "Son propriétaire=0", "Latitude=" + Lat);
        Assert.Contains("Veuillez remplir tous les champs demandés.", host.Run("tap ENREGISTRER"));
        host.Run("yes");

        Fill(host, "Longitude=" + Lon, "Contenance=12.5");
        Assert.Contains("Veuillez remplir tous les champs demandés.", host.Run("tap ENREGISTRER"));
        host.Run("yes");

        Fill(host, "12.5=12,5");
        Assert.Contains("Veuillez remplir tous les champs demandés.", host.Run("tap ENREGISTRER"));
        host.Run("yes");

        Fill(host, "12,5=12", "Latitude=828OO4");
        Assert.Contains("Veuillez remplir tous les champs demandés.", host.Run("tap ENREGISTRER"));
        host.Run("yes");

        Fill(host, "828OO4=900000");
        Assert.Contains("Ces coordonnées n'appartiennent ni à la zone géographique", host.Run("tap ENREGISTRER"));
        host.Run("yes");

        Fill(host, "900000=" + Lat);
        host.Run("tap ENREGISTRER");
        Assert.Contains("Une structure se trouve déjà à ces coordonnées.", host.Run("yes"));
        host.Run("yes");
        host.Run("yes");

        var notImage = Path.Combine(Directory.CreateTempSubdirectory("geocampus-test-").FullName, "plan.pdf");
        File.WriteAllText(notImage, "%PDF");
        host.Run("file " + notImage);
        Assert.Contains("autre qu'une image", host.Run("tap 1"));
        host.Run("yes");

        Assert.Equal("defaultinfraim.png", host.OnUi(() => ((EnregistrerInfraViewModel)host.CurrentPage.BindingContext).PathToImage));
        Assert.Equal(0, TestApp.Count("SELECT count(*) FROM salle"));
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM positiongeo"));
    }

    [Fact]
    public void ModifyFillsTheFormThenSavesNamePositionAndPhoto()
    {
        int id = 0;
        using var host = Open("modifinfra.png", () =>
        {
            TestApp.AddInfra("FACULTE DES SCIENCES", Lat, Lon);
            id = TestApp.AddSalle("AMPHI 300", Lat + 100, Lon, "FACULTE DES SCIENCES", 300);
            TestApp.AddSalle("BIBLIOTHEQUE", Lat + 200, Lon, "FACULTE DES SCIENCES", 80, "Bibliothèque");
        });
        var oldPhoto = PhotoOf("salle", "AMPHI 300");
        var form = Select(host, "amphi", "AMPHI 300");
        Assert.Contains("Salle (1)*", form);
        Assert.Contains("FACULTE DES SCIENCES (0)*", form);
        Assert.Contains("\"Latitude\": " + (Lat + 100), form);
        Assert.Contains(oldPhoto, form);

        Assert.Contains("Vous n'avez effectué aucune modification.", host.Run("tap MODIFIER"));
        host.Run("yes");

        Fill(host, "AMPHI 300=Amphi 400", "Latitude=" + (Lat + 150));
        host.Run("file " + TestApp.RepoFile("src/Resources/Images/photosurface.jpg"));
        host.Run("tap " + At(host, "Image"));
        host.Run("tap MODIFIER");
        Assert.Contains("Modification de la position de cette Salle réussie.", host.Run("yes"));
        Assert.Contains("Modification de la photo de cette Salle réussie.", host.Run("yes"));
        Assert.Contains("Cette Salle a bien été modifiée.", host.Run("yes"));
        Assert.DoesNotContain("AMPHI", host.Run("yes"));

        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM salle s JOIN positiongeo p ON p.idpositiongeo = s.idpositiongeo WHERE s.idsalle = $1 AND s.nom = 'AMPHI 400' AND s.contenance = 300 AND p.latitude = $2", id, Lat + 150));
        var newPhoto = PhotoOf("salle", "AMPHI 400");
        Assert.False(File.Exists(StoredFile(oldPhoto)));
        Assert.Equal(File.ReadAllBytes(TestApp.RepoFile("src/Resources/Images/photosurface.jpg")), File.ReadAllBytes(StoredFile(newPhoto)));

        // Une salle particulière redevient une salle ordinaire.
        Select(host, "biblio", "BIBLIOTHEQUE");
        Fill(host, "Picker=1");
        host.Run($"type {host.Targets.First(t => t.Element is Entry { Text: null or "" }).Number} 80");
        host.Run("tap MODIFIER");
        Assert.Contains("Cette Salle a bien été modifiée.", host.Run("yes"));
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM salle WHERE nom = 'BIBLIOTHEQUE' AND contenance = 80 AND tag = 'n/a'"));
    }

    [Fact]
    public void ModifyRefusesUnreadableCoordinatesNonWholeCapacityAnotherKindOffMapAndOccupiedPositions()
    {
        using var host = Open("modifinfra.png", () =>
        {
            TestApp.AddInfra("FACULTE DES SCIENCES", Lat, Lon, "M. LE DOYEN", "2001-09-15T00:00:00Z");
            TestApp.AddSurface("STADE", Lat + 300, Lon);
            TestApp.AddSalle("AMPHI 300", Lat + 100, Lon, "FACULTE DES SCIENCES", 300);
        });
        Select(host, "amphi", "AMPHI 300");
        Fill(host, "300=12,5");
        Assert.Contains("Veuillez remplir tous les champs demandés.", host.Run("tap MODIFIER"));
        host.Run("yes");

        Select(host, "faculte", "FACULTE DES SCIENCES");
        Fill(host, "Latitude=828OO4");
        Assert.Contains("Veuillez remplir tous les champs demandés.", host.Run("tap MODIFIER"));
        host.Run("yes");
        Fill(host, "Latitude=" + Lat, "Picker=3");
        host.Run($"pick {host.Targets.Last(t => t.Kind == "picker").Number} 0");
        Assert.Contains("Le type d'une structure ne peut être changé qu'entre salle et salle particulière.", host.Run("tap MODIFIER"));
        host.Run("yes");

        foreach (var (lat, alert) in new[] { ("900000", "Ces coordonnées n'appartiennent ni à la zone géographique"), ((Lat + 300).ToString(), "Une structure se trouve déjà à ces coordonnées.") })
        {
            var form = Select(host, "faculte", "FACULTE DES SCIENCES");
            Assert.Contains("date: 2001-09-15", form);
            Assert.Contains("M. LE DOYEN", form);
            Fill(host, "Latitude=" + lat);
            host.Run("tap MODIFIER");
            Assert.Contains(alert, host.Run("yes"));
            host.Run("yes");
        }
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM infrastructure i JOIN positiongeo p ON p.idpositiongeo = i.idpositiongeo WHERE p.latitude = $1", Lat));
    }

    [Fact]
    public void DeleteRemovesTheStructureItsPositionPhotoRowAndStoredFile()
    {
        using var host = Open("modifinfra.png", () => TestApp.AddSurface("STADE", Lat, Lon, 4));
        var photo = PhotoOf("surface", "STADE");
        Assert.True(File.Exists(StoredFile(photo)));
        Assert.Contains("Terrain de basketball (3)*", Select(host, "stade", "STADE"));

        Assert.Contains("Êtes-vous sûr de vouloir supprimer cette Surface ?", host.Run("tap SUPPRIMER"));
        Assert.Contains("Cette Surface a bien été supprimée.", host.Run("yes"));
        host.Run("yes");

        Assert.Equal(0, TestApp.Count("SELECT (SELECT count(*) FROM surface) + (SELECT count(*) FROM positiongeo) + (SELECT count(*) FROM photodestination)"));
        Assert.False(File.Exists(StoredFile(photo)));
    }

    [Fact]
    public void ListFiltersByTypeSearchesByNameAndShowsDetails()
    {
        using var host = Open("liistinfra.png", () =>
        {
            TestApp.AddInfra("FACULTE DES SCIENCES", Lat, Lon);
            TestApp.AddSalle("AMPHI 300", Lat + 100, Lon, "FACULTE DES SCIENCES");
            TestApp.AddSalle("AMPHI BIS", Lat + 150, Lon, "FACULTE DES SCIENCES");
            TestApp.AddSalle("BIBLIOTHEQUE", Lat + 200, Lon, "FACULTE DES SCIENCES", 80, "Bibliothèque");
            TestApp.AddSurface("STADE", Lat + 300, Lon);
        });
        var vm = host.OnUi(() => (ListeInfraViewModel)host.CurrentPage.BindingContext);
        string[][] expected = [["FACULTE DES SCIENCES"], ["AMPHI 300", "AMPHI BIS"], ["BIBLIOTHEQUE"], ["STADE"],
            ["STADE", "FACULTE DES SCIENCES", "AMPHI 300", "AMPHI BIS", "BIBLIOTHEQUE"]];
        Assert.Contains("Aucun résultat...", host.Show());
        for (int type = 0; type < 5; type++)
        {
            var screen = host.Run($"pick {At(host, "Type d'infrastructure")} {type}");
            Assert.Equal(expected[type], host.Targets.Where(t => t.Kind == "item").Select(t => t.Text));
            Assert.Equal(expected[type].Length, host.OnUi(() => vm.NumberOfSearchResults));
            Assert.DoesNotContain("Aucun résultat...", screen);
        }

        host.Run($"pick {At(host, "Type d'infrastructure")} 1");
        Fill(host, "Nom de la structure=bis");
        host.Run("tap Nom de la structure");
        Assert.Equal(["AMPHI BIS"], host.Targets.Where(t => t.Kind == "item").Select(t => t.Text));
        Fill(host, "bis=stade");
        Assert.Contains("Aucun résultat...", host.Run("tap Nom de la structure"));
        Assert.Equal(0, host.OnUi(() => vm.NumberOfSearchResults));

        host.Run($"pick {At(host, "Type d'infrastructure")} 2");
        var detail = host.Run("select " + At(host, "BIBLIOTHEQUE"));
        Assert.IsType<DetailStructureInList>(((ContentPage)host.CurrentPage).Content);
        Assert.Contains("FACULTE DES SCIENCES\nContenance :\n80\nType de salle :\nBibliothèque", detail);
        Assert.Contains("image " + PhotoOf("salle", "BIBLIOTHEQUE"), detail);
    }
}
