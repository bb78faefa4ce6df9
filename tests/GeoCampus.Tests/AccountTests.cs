/*
 * These tests drive the app through an AppHost with text commands ("type n text", "tap label",
 * "pick n item", "yes", "no", "back", "menu"). Each command returns the new screen text, which the
 * tests check along with the open alert, the logged-in account and rows in the compte table. Each
 * test starts its own host through TestApp.Start, passing an optional action that calls
 * TestApp.AddAccount or AddInfra. The tests then cover logging in and out for each account type,
 * the super admin replacing the university admin's credentials, the hidden super admin reset, and
 * creating, modifying and deleting school accounts.
 */
using GeoCampus.Models;
using GeoCampus.ViewModels;
using GeoCampus.Views;
using GeoCampus.Host;
using Xunit;

namespace GeoCampus.Tests;

/// <summary>#5: log in and out, the super admin page, the hidden reset, school admin accounts.</summary>
public class AccountTests
{
    /// <summary>
    /// Expected for any mail and password pair that matches no account; the tests also use it to
    /// show that old credentials stop working after a change or deletion.
    /// </summary>
    private const string Refused = "Ces identifiants ne correspondent à aucun de ceux enregistrés, la connexion vous est refusée.";

    /// <summary>On the login page: the e-mail, the password, then CONNEXION.</summary>
    private static string Connect(AppHost host, string mail, string password)
    {
        // The numbers after "type" are the bracketed widget indexes in the screen text, as in "[2]
        // entry ..." in the first test; the method returns the screen text after the tap.
        host.Run("type 1 " + mail);
        host.Run("type 2 " + password);
        return host.Run("tap CONNEXION");
    }

    /// <summary>
    /// A null alert gives " | ", because both null sides concatenate as empty strings.
    /// </summary>
    private static string Alert(AppHost host) => host.OpenAlert?.Title + " | " + host.OpenAlert?.Message;

    /// <summary>
    /// Reads the static ConnectedAccount on the UI thread; it is null while nobody is logged in, as
    /// the refusal loop checks.
    /// </summary>
    private static Compte Connected(AppHost host) => host.OnUi(() => SeConnecterViewModel.ConnectedAccount);

    /// <summary>The account's row holds the SHA-256 hex of that password (never the password).</summary>
    private static bool StoredAs(string mail, string password, int type) => TestApp.Count(
        "SELECT count(*) FROM compte WHERE email = $1 AND idtypecompte = $3 AND motdepasse = encode(sha256(convert_to($2, 'UTF8')), 'hex')",
        mail, password, type) == 1;

    /// <summary>Logs in as the university admin and opens « Gestion des comptes » then the given page.</summary>
    private static string OpenAccountPage(AppHost host, string page)
    {
        TestApp.LogIn(host, TestApp.AdminUMail, TestApp.AdminUPass);
        // The dashboard buttons are tapped by their image names; the page argument is also an
        // image name ("creecompte.png", "modifcompte.png").
        host.Run("tap gestcomptes.png");
        return host.Run("tap " + page);
    }

    [Fact]
    public void LogInOpensThePageOfEachAccountTypeAndRefusesBadInputUntilTheThirdRefusalLocksTheButton()
    {
        using var host = TestApp.Start(() => TestApp.AddAccount("ecole@accounts.example", "Ecole#1", "ECOLE DES MINES"));

        // Super admin login first shows a warning alert, so the screen starts with the alert
        // header rather than a page header; "yes" dismisses it.
        Assert.StartsWith("=== alert ===", TestApp.LogIn(host, TestApp.SuperAdminMail, TestApp.SuperAdminPass));
        Assert.Equal("Attention", host.OpenAlert?.Title); // the super admin page warns on opening
        host.Run("yes");
        Assert.IsType<SupAdminPage>(host.CurrentPage);
        // Type 0 is the super admin's account type; tapping backdisco.png and answering "yes" logs
        // out.
        Assert.Equal(0, Connected(host).IdTypeCompte);
        Assert.Equal(FlyoutBehavior.Disabled, host.OnUi(() => host.Shell.FlyoutBehavior));
        host.Run("tap backdisco.png");
        host.Run("yes");

        Assert.StartsWith("=== DashboardU ===", Connect(host, TestApp.AdminUMail, TestApp.AdminUPass));
        Assert.Equal(TestApp.AdminUMail, Connected(host).EMail);
        Assert.Equal(FlyoutBehavior.Disabled, host.OnUi(() => host.Shell.FlyoutBehavior));
        host.Run("tap backdisco.png");
        host.Run("yes");

        // The account was added with a lower-case mail, so this checks that the mail is matched
        // without regard to case.
        Assert.StartsWith("=== DashboardE ===", Connect(host, "ECOLE@accounts.example", "Ecole#1"));
        Assert.Equal("ECOLE DES MINES", Connected(host).Proprietaire);
        Assert.Equal(FlyoutBehavior.Disabled, host.OnUi(() => host.Shell.FlyoutBehavior));
        host.Run("tap backdisco.png");
        host.Run("yes");

        host.Run("tap CONNEXION"); // the password field is empty after a log-out
        Assert.Equal("Oubli ? | Veuillez renseigner tous les champs (E-Mail et Mot de passe).", Alert(host));
        host.Run("yes");
        // A malformed mail is refused with its own message before the credentials are compared.
        Connect(host, "pas-une-adresse", "x");
        Assert.Equal("Erreur de connexion | Veuillez entrer une adresse mail valide.", Alert(host));
        host.Run("yes");

        var screen = "";
        // Tracing the loop: after the 1st and 2nd refusals widget [4] is still enabled; only after
        // the 3rd does it show "(30 S) (disabled)". The password entry is also disabled and its
        // bound MotDePasse is cleared.
        for (var i = 1; i <= 3; i++)
        {
            Connect(host, TestApp.AdminUMail, "faux" + i);
            Assert.Equal("Erreur de connexion | " + Refused, Alert(host));
            Assert.Null(Connected(host));
            screen = host.Run("yes");
            Assert.Equal(i == 3, screen.Contains("[4] (30 S) (disabled)"));
        }
        Assert.Contains("[2] entry \"Entrer votre mot de passe...\":  (disabled)", screen);
        Assert.Equal("", host.OnUi(() => ((SeConnecterViewModel)host.CurrentPage.BindingContext).MotDePasse));
    }

    [Fact]
    public void LogOutAsksFirstOnEachAccountPageNonStaysAndOuiReturnsToTheLoginPage()
    {
        using var host = TestApp.Start(() => TestApp.AddAccount("ecole@accounts.example", "Ecole#1", "ECOLE DES MINES"));

        TestApp.LogIn(host, TestApp.AdminUMail, TestApp.AdminUPass);
        // "back" on a dashboard asks before logging out, as backdisco.png does; "no" keeps the
        // current page, and each account type is checked both ways.
        Assert.Contains("Deconnexion ?", host.Run("back"));
        Assert.StartsWith("=== DashboardU ===", host.Run("no"));
        Assert.Contains("Voulez-vous vraiment vous déconnectez ?", host.Run("tap backdisco.png"));
        Assert.StartsWith("=== SeConnecter ===", host.Run("yes"));

        Connect(host, "ecole@accounts.example", "Ecole#1");
        host.Run("tap backdisco.png");
        Assert.StartsWith("=== DashboardE ===", host.Run("no"));
        host.Run("back");
        Assert.StartsWith("=== SeConnecter ===", host.Run("yes"));

        Connect(host, TestApp.SuperAdminMail, TestApp.SuperAdminPass);
        // Dismisses the super admin page's opening warning before "back".
        host.Run("yes");
        host.Run("back");
        Assert.StartsWith("=== SupAdminPage ===", host.Run("no"));
        host.Run("tap backdisco.png");
        Assert.StartsWith("=== SeConnecter ===", host.Run("yes"));
    }

    [Fact]
    public void SuperAdminReplacesTheUniversityAdminCredentialsAndOnlyTheNewOnesLogIn()
    {
        using var host = TestApp.Start();
        TestApp.LogIn(host, TestApp.SuperAdminMail, TestApp.SuperAdminPass);
        host.Run("yes");

        // With the fields empty, MODIFIER gives the "Oubli ?" alert.
        host.Run("tap MODIFIER");
        Assert.Equal("Oubli ?", host.OpenAlert?.Title);
        host.Run("yes");
        // The super admin's own mail is refused as already used by another account.
        host.Run("type 2 " + TestApp.SuperAdminMail);
        host.Run("type 3 Recteur#1");
        host.Run("tap MODIFIER");
        Assert.Equal("Erreur | Cette adresse mail est déjà utilisée par un autre compte.", Alert(host));
        host.Run("yes");
        // Only field 2 is retyped; field 3 still holds Recteur#1 from the refused try.
        host.Run("type 2 recteur@accounts.example");
        host.Run("tap MODIFIER");
        Assert.Equal("Succès", host.OpenAlert?.Title);
        host.Run("yes");
        // Type 1 is the university admin's account type, next to 0 for the super admin and 2 for
        // school accounts.
        Assert.True(StoredAs("recteur@accounts.example", "Recteur#1", 1));

        host.Run("tap backdisco.png");
        host.Run("yes");
        // The old university admin credentials are refused once replaced.
        Connect(host, TestApp.AdminUMail, TestApp.AdminUPass);
        Assert.Equal(Refused, host.OpenAlert?.Message);
        host.Run("yes");
        Assert.StartsWith("=== DashboardU ===", Connect(host, "recteur@accounts.example", "Recteur#1"));
    }

    [Fact]
    public void HiddenResetOpensAfterTwoDoubleTapsThenTheTopLogoAndReplacesTheSuperAdminCredentials()
    {
        using var host = TestApp.Start();
        host.Run("menu");
        host.Run("tap À Propos");

        host.Run("tap bradelia.png");  // one double-tap only: the top logo does nothing yet
        // Tracing the two rounds: after one bradelia.png tap the logo leaves the page on APropos,
        // and after a second one it opens ResetSupAdminPage.
        Assert.StartsWith("=== APropos ===", host.Run("tap geocampuslogo.png"));
        host.Run("tap bradelia.png");
        Assert.StartsWith("=== ResetSupAdminPage ===", host.Run("tap geocampuslogo.png"));
        Assert.Equal(FlyoutBehavior.Disabled, host.OnUi(() => host.Shell.FlyoutBehavior));

        host.Run("type 1 chef@accounts");
        host.Run("type 2 Chef#2025");
        // "chef@accounts" has no dot in its domain and is refused as invalid; "tap 4" taps widget
        // [4], the page's submit control.
        host.Run("tap 4");
        Assert.Equal("Erreur | Veuillez entrer une adresse mail valide.", Alert(host));
        host.Run("yes");
        host.Run("type 1 chef@accounts.example");
        host.Run("tap 4");
        Assert.Equal("Succès", host.OpenAlert?.Title);
        host.Run("yes");
        // The new super admin row holds the hash of Chef#2025 with type 0.
        Assert.True(StoredAs("chef@accounts.example", "Chef#2025", 0));

        host.Run("back");
        host.Run("back");
        TestApp.LogIn(host, TestApp.SuperAdminMail, TestApp.SuperAdminPass);
        // The previous super admin credentials are now refused; the new ones reach SupAdminPage
        // after its warning.
        Assert.Equal(Refused, host.OpenAlert?.Message);
        host.Run("yes");
        Connect(host, "chef@accounts.example", "Chef#2025");
        host.Run("yes");
        Assert.IsType<SupAdminPage>(host.CurrentPage);
    }

    [Fact]
    public void CreateAccountListsTheOwnersRefusesEachBadInputThenMakesASchoolAdminThatLogsIn()
    {
        using var host = TestApp.Start(() =>
        {
            TestApp.AddInfra("ECOLE DES MINES", TestApp.CentreLat, TestApp.CentreLon);
            TestApp.AddInfra("FACULTE DES LETTRES", TestApp.CentreLat + 100, TestApp.CentreLon);
            TestApp.AddAccount("lettres@accounts.example", "Lettres#1", "FACULTE DES LETTRES");
        });
        // The picker lists every infrastructure with its index, including the one that already
        // owns an account.
        Assert.Contains("[4] picker \"Son propriétaire\": ECOLE DES MINES (0) | FACULTE DES LETTRES (1)", OpenAccountPage(host, "creecompte.png"));
        // The password is typed once and stays in field 2 through every refusal below.
        host.Run("type 2 Mines#1");

        void Refusal(string mail, string owner, string expected)
        {
            host.Run("type 1 " + mail);
            if (owner != null) host.Run("pick 4 " + owner);
            host.Run("tap CRÉER");
            Assert.Equal(expected, Alert(host));
            host.Run("yes");
        }
        Refusal("mines@accounts.example", null, "Oubli ? | Veuillez renseigner tous les champs (E-Mail, Mot de passe et Propriétaire).");
        Refusal("mines@accounts", "ECOLE DES MINES", "Erreur | Veuillez entrer une adresse mail valide.");
        // Owner is null here, so the picker keeps ECOLE DES MINES from the previous call; the mail
        // differs from the seeded one only in case and is still refused.
        Refusal("Lettres@Accounts.example", null, "Erreur | Cette adresse mail est déjà utilisée par un autre compte.");
        Refusal("mines@accounts.example", "FACULTE DES LETTRES", "Erreur | Ce propriétaire possède déjà un compte.");
        // The table still holds 3 rows, so none of the refused attempts wrote one.
        Assert.Equal(3, TestApp.Count("SELECT count(*) FROM compte"));

        host.Run("pick 4 ECOLE DES MINES");
        host.Run("tap CRÉER");
        Assert.Equal("Succès | Le compte de ECOLE DES MINES a bien été créé.", Alert(host));
        host.Run("yes");
        Assert.True(StoredAs("mines@accounts.example", "Mines#1", 2));
        // The chosen owner name is stored in the proprietaire column.
        Assert.Equal("ECOLE DES MINES", TestApp.Exec("SELECT proprietaire FROM compte WHERE email = 'mines@accounts.example'"));

        host.Run("back");
        host.Run("back");
        host.Run("tap backdisco.png");
        host.Run("yes");
        Assert.StartsWith("=== DashboardE ===", Connect(host, "mines@accounts.example", "Mines#1"));
    }

    [Fact]
    public void ModifyShowsTheOwnersSchoolAccountSavesAMailOrAPasswordAndDeleteAsksThenRemovesIt()
    {
        using var host = TestApp.Start(() =>
        {
            TestApp.AddInfra("RECTORAT", TestApp.CentreLat, TestApp.CentreLon);
            TestApp.AddInfra("ECOLE DES MINES", TestApp.CentreLat + 100, TestApp.CentreLon);
            TestApp.AddAccount("mines@accounts.example", "Mines#1", "ECOLE DES MINES");
        });
        OpenAccountPage(host, "modifcompte.png");

        host.Run("pick 1 RECTORAT"); // the university admin's own account is not handled here
        Assert.Equal("Aucun compte", host.OpenAlert?.Title);
        host.Run("yes");
        // Picking an owner that has a school account fills field 2 with that account's mail.
        Assert.Contains("[2] entry \"Adresse mail...\": mines@accounts.example", host.Run("pick 1 ECOLE DES MINES"));

        host.Run("type 2 mines2@accounts.example"); // the e-mail alone: the password stays
        host.Run("tap MODIFIER");
        Assert.Equal("Succès | Le compte de ECOLE DES MINES a bien été modifié.", Alert(host));
        host.Run("yes");
        // The password hash is unchanged (Mines#1) while the mail changed.
        Assert.True(StoredAs("mines2@accounts.example", "Mines#1", 2));
        host.Run("type 3 Mines#2"); // the password alone
        host.Run("tap MODIFIER");
        host.Run("yes");
        Assert.True(StoredAs("mines2@accounts.example", "Mines#2", 2));

        host.Run("tap SUPPRIMER");
        Assert.Equal("Confirmation", host.OpenAlert?.Title);
        // "no" at the confirmation leaves the row in place; only "yes" deletes it.
        host.Run("no");
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM compte WHERE proprietaire = 'ECOLE DES MINES'"));
        host.Run("tap SUPPRIMER");
        host.Run("yes");
        Assert.Equal("Succès | Le compte de ECOLE DES MINES a bien été supprimé.", Alert(host));
        host.Run("yes");
        Assert.Equal(0, TestApp.Count("SELECT count(*) FROM compte WHERE proprietaire = 'ECOLE DES MINES'"));

        host.Run("back");
        host.Run("back");
        host.Run("tap backdisco.png");
        host.Run("yes");
        // The deleted account's latest credentials are refused.
        Connect(host, "mines2@accounts.example", "Mines#2");
        Assert.Equal(Refused, host.OpenAlert?.Message);
    }
}
