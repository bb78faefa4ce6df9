/*
 * Drives the app through a scripted host, where each Run call takes a text command such as "menu",
 * "tap …" or "yes" and returns the screen it leads to, to check the side menu, the about page and
 * the error log. Each test starts its own host and disposes of it with using.
 */
using GeoCampus.Views;
using Xunit;

namespace GeoCampus.Tests;

/// <summary>#8: the flyout's entries, the links of « À Propos » and the error log.</summary>
public class FlyoutTests
{
    /// <summary>
    /// Title of the alert shown by entries that are not implemented yet; the tests answer it with
    /// "yes" before going on, so that the next command reaches the page and not the dialog.
    /// </summary>
    private const string FutureFeature = "Fonctionnalité future";

    [Fact]
    public void PartagerSharesTheLinkNoterShowsTheFutureFeatureAlertAndAccueilClosesTheMenuOnTheMap()
    {
        using var host = TestApp.Start();

        // The menu must be open before its entries can be tapped by their text.
        host.Run("menu");
        Assert.Contains("[share] title: Partager à travers : | text: Viens explorer l'université de Valbourg avec moi à travers GeoCampus !! " +
            "| uri: https://geocampus.fr.uptodown.com/android", host.Run("tap Partager GeoCampus"));
        host.Run("tap Noter GeoCampus");
        Assert.Equal(FutureFeature, host.OpenAlert?.Title);
        host.Run("yes");

        Assert.StartsWith("=== PagePrincipale ===", host.Run("tap Accueil"));
        // FlyoutIsPresented is read through OnUi, on the UI thread; after Accueil the menu must be
        // closed and the map shown.
        Assert.False(host.OnUi(() => host.Shell.FlyoutIsPresented));
    }

    [Fact]
    public void SeConnecterAndAProposOpenTheirPageOnceAndLockTheMenuUntilBack()
    {
        using var host = TestApp.Start();

        host.Run("menu");
        host.Run("tap Se Connecter");
        // Exactly one SeConnecter in the navigation stack shows that the tap pushed the page a
        // single time.
        Assert.Equal(1, host.OnUi(() => host.Shell.Navigation.NavigationStack.Count(p => p is SeConnecter)));
        // While a pushed page is on top, the host refuses to open the menu; back pops the page and
        // unlocks it.
        Assert.Contains("the menu is not available", host.Run("menu"));
        host.Run("back");

        host.Run("menu");
        Assert.StartsWith("=== APropos ===", host.Run("tap À Propos"));
        Assert.Contains("the menu is not available", host.Run("menu"));
        Assert.StartsWith("=== PagePrincipale ===", host.Run("back"));
        Assert.StartsWith("=== menu ===", host.Run("menu"));
    }

    [Fact]
    public void AboutLinksOpenInstagramAndDiscordInTheLauncherAndLinkedInIsAFutureFeature()
    {
        using var host = TestApp.Start();
        host.Run("menu");
        host.Run("tap À Propos");

        // The first icon only shows the future-feature alert; the two others hand their address to
        // the launcher, as the host output shows.
        host.Run("tap linkedin.png");
        Assert.Equal(FutureFeature, host.OpenAlert?.Title);
        host.Run("yes");
        Assert.Contains("[launcher] open https://www.instagram.com/campus_team_example", host.Run("tap instagram.png"));
        Assert.Contains("[launcher] open https://discord.gg/example", host.Run("tap discord.png"));
    }

    [Fact]
    public void MalformedMapIsAppendedToTheErrorLogAndTheAppGoesOnWithItsAlert()
    {
        const string previous = "entrée précédente";
        // The callback fills the app data folder before start-up, so the broken map and the
        // earlier log line are already there when the map loads.
        using var host = TestApp.Start(local: appData =>
        {
            // Plain text where an SQLite map file is expected, so opening it fails with the "file
            // is not a database" message checked below.
            File.WriteAllText(Path.Combine(appData, "Map_Univ_Talvirex.mbtiles"), "ceci n'est pas une carte");
            File.WriteAllText(Path.Combine(appData, "Logs\\Errors.log"), previous + "\n");
        });

        Assert.Equal("Erreur Carte", host.OpenAlert?.Title);
        var log = File.ReadAllLines(Path.Combine(host.Device.AppDataDirectory, "Logs\\Errors.log"));
        Assert.Equal(previous, log[0]);
        Assert.Equal(["Exception message : ", "file is not a database", "Stack trace : "], log[1..4]);
        Assert.Contains(log, line => line.Contains("PagePrincipalViewModel.InitMap"));
        // The time stands on the line after its label and must fall within the last two minutes,
        // so it was written by this run.
        var time = DateTime.Parse(log[Array.IndexOf(log, "Date / Time : ") + 1]);
        Assert.InRange(time, DateTime.Now.AddMinutes(-2), DateTime.Now);

        Assert.StartsWith("=== PagePrincipale ===", host.Run("yes"));
    }
}
