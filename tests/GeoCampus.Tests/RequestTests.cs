/*
 * Checks room requests between school admins and the university admin through the scripted host:
 * seeding accounts, rooms, requests and treatments in the server database, then logging in,
 * sending, listing and answering requests. Mails go to an SMTP sink and are read back with
 * TestApp.MailsTo, and a failing mail server is simulated by pointing the app at port 1 for a
 * single command. Each test instance builds its own mail addresses, so mails from earlier runs in
 * the sink do not count. The assertions read the demande and traitement tables directly to check
 * what each screen action stored.
 */
using GeoCampus.Host;
using GeoCampus.ViewModels;
using GeoCampus.Views;
using Xunit;

namespace GeoCampus.Tests;

/// <summary>#7: room requests (demande) of the school admins and their treatments (traitement).</summary>
public class RequestTests
{
    // Adresses propres à chaque test : le puits SMTP garde les mails de tous les passages.
    private readonly string Run = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Built from Run on each instance, so the addresses differ on every test run.
    /// </summary>
    private string AlphaMail => $"alpha.{Run}@ecole.example";
    private string BetaMail => $"beta.{Run}@ecole.example";
    private const string Pass = "Ecole#2026";
    /// <summary>
    /// Account id expected for the university admin that logs in with TestApp.AdminUMail; the
    /// treatment rows of that admin carry it.
    /// </summary>
    private const int AdminUId = 2;

    // Une période future, comme le DatePicker la donne (jour à minuit) + l'heure du TimePicker.
    private static readonly DateTime Day = DateTime.Today.AddDays(7);
    /// <summary>
    /// The form the "date" command takes, for example 2026-05-14.
    /// </summary>
    private static string DayText => Day.ToString("yyyy-MM-dd");

    /// <summary>
    /// Inserts a request straight into the server database and returns its id through RETURNING;
    /// the dates use DateTime.ToString, the same text the assertions later build from Day.
    /// </summary>
    private static int AddDemande(int idCompte, string ecole, int idStruct, string receveur, string objet, int fromHour, int toHour)
    {
        return (int)TestApp.Exec("INSERT INTO demande (objet, messagedemande, nomecole, idcompte, datedebut, datefin, dateenvoie, idstruct, nomcomptereceveur) " +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9) RETURNING iddemande", objet, "Message de " + objet, ecole, idCompte,
            Day.AddHours(fromHour).ToString(), Day.AddHours(toHour).ToString(), DateTime.Today.ToString(), idStruct, receveur);
    }

    /// <summary>
    /// The treatment's objet becomes "Réponse : '…'", which is the text the treatment lists show
    /// and the tests tap.
    /// </summary>
    private static void AddTraitement(int idDemande, bool verdict, int idCompte, string objet)
    {
        TestApp.Exec("INSERT INTO traitement (verdict, datedutraitement, idcompte, messagedereponse, objet, iddemande) VALUES ($1, $2, $3, $4, $5, $6)",
            verdict, DateTime.Today.ToString(), idCompte, "Réponse à " + objet, "Réponse : '" + objet + "'", idDemande);
    }

    /// <summary>
    /// Fills the four pickers in order: start date, start time, end date, end time; Period(host,
    /// 10, 10, 30) gives 10:00 to 10:30 on Day.
    /// </summary>
    private static void Period(AppHost host, int fromHour, int toHour, int toMinute = 0)
    {
        host.Run($"date 1 {DayText}");
        host.Run($"time 2 {fromHour}:00");
        host.Run($"date 3 {DayText}");
        host.Run($"time 4 {toHour}:{toMinute:00}");
    }

    /// <summary>
    /// Joins verdict, account, reply message and objet with '|' into one text, compared whole by
    /// the assertions, with the verdict as true or false.
    /// </summary>
    private static string TreatmentRow(int idDemande) => (string)TestApp.Exec(
        "SELECT verdict || '|' || idcompte || '|' || messagedereponse || '|' || objet FROM traitement WHERE iddemande = $1", idDemande);

    // L'action se fait avec un serveur de mail injoignable (rien n'écoute sur le port 1).
    private static string MailDown(AppHost host, string cmd)
    {
        // The earlier value is put back in finally, even when Run throws, so later commands send
        // mail to the sink again.
        var port = Environment.GetEnvironmentVariable("GEOCAMPUS_SMTP_PORT");
        Environment.SetEnvironmentVariable("GEOCAMPUS_SMTP_PORT", "1");
        try { return host.Run(cmd); }
        finally { Environment.SetEnvironmentVariable("GEOCAMPUS_SMTP_PORT", port); }
    }

    // Le corps d'un mail du puits (base64 quand il n'est pas en ASCII).
    private static string Body(string eml)
    {
        // Headers and body are split on the first blank line only; a base64 body has its line
        // breaks removed before decoding as UTF-8.
        var parts = eml.ReplaceLineEndings("\n").Split("\n\n", 2);
        return parts[0].Contains("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase)
            ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace("\n", "")))
            : parts[1];
    }

    [Fact]
    public void SchoolAdminRequestsARoomAndItsOwnerIsMailed()
    {
        int alpha = 0, salle = 0;
        using var host = TestApp.Start(() =>
        {
            salle = TestApp.AddSalle("SALLE BETA 1", TestApp.CentreLat, TestApp.CentreLon, "ECOLE BETA");
            TestApp.AddSalle("SALLE BETA 2", TestApp.CentreLat, TestApp.CentreLon, "ECOLE BETA");
            alpha = TestApp.AddAccount(AlphaMail, Pass, "ECOLE ALPHA");
            TestApp.AddAccount(BetaMail, Pass, "ECOLE BETA");
        });
        TestApp.LogIn(host, AlphaMail, Pass);
        // The request search lists other schools' structures; "pick 2 Salle" selects the room
        // kind.
        host.Run("tap solliciterutilinfra.png");
        Assert.Contains("SALLE BETA 1", host.Run("pick 2 Salle"));
        Assert.Contains("ECOLE BETA", host.Run("tap SALLE BETA 1"));
        // The room details are shown as the content of the current page, not as a pushed page.
        Assert.IsType<DetailStructureSolliciter>(host.OnUi(() => ((ContentPage)host.CurrentPage).Content));

        Assert.Contains("Sollicitation de : SALLE BETA 1", host.Run("tap SOLLICITER"));
        Assert.IsType<MenuEnvoieDemande>(host.CurrentPage);
        Period(host, 10, 12);
        // ENVOYER asks for confirmation; "yes" stores the request and mails the owning school, and
        // the second "yes" closes the success alert.
        Assert.Contains("Confirmation", host.Run("tap ENVOYER"));
        Assert.Contains("Votre demande a bien été envoyée.", host.Run("yes"));
        host.Run("yes");

        // The stored request holds the requester, the period, the room and the receiving school.
        Assert.Equal($"Sollicitation de la structure SALLE BETA 1|ECOLE ALPHA|{alpha}|{Day.AddHours(10)}|{Day.AddHours(12)}|{salle}|ECOLE BETA",
            TestApp.Exec("SELECT objet || '|' || nomecole || '|' || idcompte || '|' || datedebut || '|' || datefin || '|' || idstruct || '|' || nomcomptereceveur FROM demande"));
        Assert.Contains("vous a été envoyée", (string)TestApp.Exec("SELECT messagedemande FROM demande"));
        var mail = Body(Assert.Single(TestApp.MailsTo(BetaMail)));
        Assert.Contains($"Période demandée : du {Day.AddHours(10)} au {Day.AddHours(12)}", mail);
        Assert.Contains("par : ECOLE ALPHA", mail);

        // Serveur de mail injoignable : RENVOYER réessaie, ANNULER laisse la demande enregistrée.
        host.Run("back");
        host.Run("tap SALLE BETA 2");
        host.Run("tap SOLLICITER");
        Period(host, 10, 12);
        host.Run("tap ENVOYER");
        Assert.Contains("Erreur mail", MailDown(host, "yes"));
        Assert.Contains("Erreur mail", MailDown(host, "yes"));
        Assert.DoesNotContain("=== alert ===", host.Run("no"));
        Assert.IsType<MenuEnvoieDemande>(host.CurrentPage);
        Assert.Equal(2, TestApp.Count("SELECT count(*) FROM demande"));
        Assert.Single(TestApp.MailsTo(BetaMail));
    }

    [Fact]
    public void RequestIsRefusedForAnOwnRoomAnOwnerWithoutAccountABadPeriodAnOccupiedPeriodAndAPendingOne()
    {
        using var host = TestApp.Start(() =>
        {
            TestApp.AddSalle("SALLE ALPHA 1", TestApp.CentreLat, TestApp.CentreLon, "ECOLE ALPHA");
            TestApp.AddSalle("SALLE GAMMA 1", TestApp.CentreLat, TestApp.CentreLon, "ECOLE GAMMA");
            var occupee = TestApp.AddSalle("SALLE BETA 1", TestApp.CentreLat, TestApp.CentreLon, "ECOLE BETA");
            var attendue = TestApp.AddSalle("SALLE BETA 2", TestApp.CentreLat, TestApp.CentreLon, "ECOLE BETA");
            var alpha = TestApp.AddAccount(AlphaMail, Pass, "ECOLE ALPHA");
            var beta = TestApp.AddAccount(BetaMail, Pass, "ECOLE BETA");
            AddTraitement(AddDemande(AdminUId, "RECTORAT", occupee, "ECOLE BETA", "Occupation", 11, 13), true, beta, "Occupation");
            AddDemande(alpha, "ECOLE ALPHA", attendue, "ECOLE BETA", "En attente", 8, 9);
        });
        TestApp.LogIn(host, AlphaMail, Pass);
        host.Run("tap solliciterutilinfra.png");
        host.Run("pick 2 Salle");
        // A room of the requester's own school and one whose school has no account both get the
        // same refusal, and the details page stays.
        foreach (var salle in new[] { "SALLE ALPHA 1", "SALLE GAMMA 1" })
        {
            host.Run("tap " + salle);
            Assert.Contains("vous essayez de solliciter une structure vous appartenant", host.Run("tap SOLLICITER"));
            host.Run("yes");
            Assert.IsType<DetailStructureSolliciter>(host.OnUi(() => ((ContentPage)host.CurrentPage).Content));
            host.Run("back");
        }

        host.Run("tap SALLE BETA 1");
        host.Run("tap SOLLICITER");
        // A period from 10:00 to 10:30 on the same day is refused as invalid.
        Period(host, 10, 10, 30);
        Assert.Contains("Cette période est invalide", host.Run("tap ENVOYER"));
        host.Run("yes");
        // Moving the end to 12:00 makes 10 to 12, which overlaps the accepted occupation from 11
        // to 13, and the message gives that period.
        host.Run("time 4 12:00");
        Assert.Contains($"chevauche une autre période d'occupation de cette structure existante : du {Day.AddHours(11)} au {Day.AddHours(13)}", host.Run("tap ENVOYER"));
        host.Run("yes");

        host.Run("back");
        host.Run("tap SALLE BETA 2");
        host.Run("tap SOLLICITER");
        // Only the dates are set; the refusal for a pending request on the same room comes after
        // the confirmation.
        host.Run($"date 1 {DayText}");
        host.Run($"date 3 {Day.AddDays(1):yyyy-MM-dd}");
        host.Run("tap ENVOYER");
        Assert.Contains("Vous avez déjà une demande en cours concernant cette structure.", host.Run("yes"));
        host.Run("yes");

        // Only the two seeded requests exist and no mail was sent, so every refusal happened
        // before storing.
        Assert.Equal(2, TestApp.Count("SELECT count(*) FROM demande"));
        Assert.Empty(TestApp.MailsTo(BetaMail));
    }

    [Fact]
    public void SchoolAdminSeesItsSentRequestsAcceptsAReceivedOneAndSeesItsTreatments()
    {
        int recue = 0;
        string photo = null;
        using var host = TestApp.Start(() =>
        {
            var salle = TestApp.AddSalle("SALLE BETA 1", TestApp.CentreLat, TestApp.CentreLon, "ECOLE BETA");
            // The photo row just added with the room, taken as the highest id, is the image
            // expected on the received request.
            photo = (string)TestApp.Exec("SELECT cheminversdestination FROM photodestination ORDER BY idphotodestination DESC LIMIT 1");
            var amphi = TestApp.AddSalle("AMPHI", TestApp.CentreLat, TestApp.CentreLon, "RECTORAT");
            var alpha = TestApp.AddAccount(AlphaMail, Pass, "ECOLE ALPHA");
            var beta = TestApp.AddAccount(BetaMail, Pass, "ECOLE BETA");
            recue = AddDemande(alpha, "ECOLE ALPHA", salle, "ECOLE BETA", "Demande recue", 10, 12);
            AddDemande(alpha, "ECOLE ALPHA", salle, "ECOLE BETA", "Seconde demande", 14, 16);
            AddDemande(beta, "ECOLE BETA", amphi, "RECTORAT", "Envoyee attente", 8, 9);
            AddTraitement(AddDemande(beta, "ECOLE BETA", amphi, "RECTORAT", "Envoyee refusee", 9, 10), false, AdminUId, "Envoyee refusee");
            AddTraitement(AddDemande(beta, "ECOLE BETA", amphi, "RECTORAT", "Envoyee acceptee", 10, 11), true, AdminUId, "Envoyee acceptee");
        });
        TestApp.LogIn(host, BetaMail, Pass);
        host.Run("tap gestdeman.png");

        // Only the three requests sent by the school are listed, not the one it received, each
        // with its state.
        var envoyees = host.Run("tap Demandes envoyées");
        Assert.Contains("3 résultat(s)", envoyees);
        Assert.DoesNotContain("Demande recue", envoyees);
        foreach (var (objet, etat) in new[] { ("Envoyee attente", "EN ATTENTE..."), ("Envoyee refusee", "REFUSÉE"), ("Envoyee acceptee", "ACCEPTÉE") })
        {
            Assert.Contains(etat, host.Run("tap " + objet));
            host.Run("back");
        }
        host.Run("back");

        // Both requests received for the school's room are listed; accepting one leaves one in the
        // list.
        Assert.Contains("2 résultat(s)", host.Run("tap Demandes reçues"));
        Assert.Contains("image " + photo, host.Run("tap Demande recue"));
        Assert.IsType<MenuTraitementDemandeAdminE>(host.CurrentPage);
        host.Run("type 1 Salle disponible, bienvenue");
        Assert.Contains("Confirmation", host.Run("tap ACCEPTER"));
        Assert.Contains("Votre traitement a bien été enregistré.", host.Run("yes"));
        Assert.Contains("1 résultat(s)", host.Run("yes"));
        Assert.IsType<ListeDemanRecu>(host.CurrentPage);

        // Refus avec un serveur de mail injoignable : ANNULER revient à la liste, le refus reste.
        host.Run("tap Seconde demande");
        host.Run("tap REFUSER");
        Assert.Contains("Erreur mail", MailDown(host, "yes"));
        Assert.Contains("0 résultat(s)", host.Run("no"));
        Assert.IsType<ListeDemanRecu>(host.CurrentPage);
        Assert.Equal(2, TestApp.Count("SELECT count(*) FROM traitement WHERE NOT verdict"));

        var beta = TestApp.Exec("SELECT idcompte FROM compte WHERE email = $1", BetaMail);
        // The accepting school admin's own account id and the typed message are stored with the
        // treatment.
        Assert.Equal($"true|{beta}|Salle disponible, bienvenue|Réponse : 'Demande recue'", TreatmentRow(recue));
        var mail = Body(Assert.Single(TestApp.MailsTo(AlphaMail)));
        Assert.Contains("« Demande recue »", mail);
        Assert.Contains("ACCEPTÉE", mail);
        Assert.Contains("Salle disponible, bienvenue", mail);

        host.Run("back");
        // The school's treatments are the acceptance and the refusal made in this test.
        var traitements = host.Run("tap Traitements");
        Assert.Contains("2 résultat(s)", traitements);
        Assert.Contains("ACCEPTÉE", host.Run("tap Réponse : 'Demande recue'"));
    }

    [Fact]
    public void UniversityAdminRefusesARequestAndTheRequesterIsMailed()
    {
        int demande = 0;
        using var host = TestApp.Start(() =>
        {
            var amphi = TestApp.AddSalle("AMPHI", TestApp.CentreLat, TestApp.CentreLon, "RECTORAT");
            var salle = TestApp.AddSalle("SALLE BETA 1", TestApp.CentreLat, TestApp.CentreLon, "ECOLE BETA");
            var alpha = TestApp.AddAccount(AlphaMail, Pass, "ECOLE ALPHA");
            TestApp.AddAccount(BetaMail, Pass, "ECOLE BETA");
            demande = AddDemande(alpha, "ECOLE ALPHA", amphi, "RECTORAT", "Pour le rectorat", 10, 12);
            AddDemande(alpha, "ECOLE ALPHA", salle, "ECOLE BETA", "Pour beta", 10, 12);
            AddDemande(alpha, "ECOLE ALPHA", amphi, "RECTORAT", "Seconde demande", 14, 16);
        });
        TestApp.LogIn(host, TestApp.AdminUMail, TestApp.AdminUPass);

        // The university admin sees only the requests addressed to RECTORAT, two of the three.
        var liste = host.Run("tap gestdeman.png");
        Assert.Contains("2 résultat(s)", liste);
        Assert.DoesNotContain("Pour beta", liste);
        host.Run("tap Pour le rectorat");
        Assert.IsType<MenuTraitementDemande>(host.CurrentPage);
        Assert.Contains("Confirmation", host.Run("tap REFUSER"));
        Assert.Contains("Votre traitement a bien été enregistré.", host.Run("yes"));
        Assert.Contains("1 résultat(s)", host.Run("yes"));
        Assert.IsType<GestDeman>(host.CurrentPage);

        // Acceptation avec un serveur de mail injoignable : ANNULER revient à la liste.
        host.Run("tap Seconde demande");
        host.Run("tap ACCEPTER");
        Assert.Contains("Erreur mail", MailDown(host, "yes"));
        Assert.Contains("0 résultat(s)", host.Run("no"));
        Assert.IsType<GestDeman>(host.CurrentPage);
        // The acceptance stays stored although its mail failed.
        Assert.Equal(1, TestApp.Count("SELECT count(*) FROM traitement WHERE verdict"));

        // Without a typed message, the refusal stores a default text naming the structure.
        Assert.Equal($"false|{AdminUId}|Votre demande de sollicitation de la structure AMPHI vient d'être refusée.|Réponse : 'Pour le rectorat'", TreatmentRow(demande));
        var mail = Body(Assert.Single(TestApp.MailsTo(AlphaMail)));
        Assert.Contains("« Pour le rectorat »", mail);
        Assert.Contains("REFUSÉE", mail);
    }

    [Fact]
    public void UniversityAdminSeesItsTreatments()
    {
        using var host = TestApp.Start(() =>
        {
            var amphi = TestApp.AddSalle("AMPHI", TestApp.CentreLat, TestApp.CentreLon, "RECTORAT");
            var alpha = TestApp.AddAccount(AlphaMail, Pass, "ECOLE ALPHA");
            var beta = TestApp.AddAccount(BetaMail, Pass, "ECOLE BETA");
            AddTraitement(AddDemande(alpha, "ECOLE ALPHA", amphi, "RECTORAT", "Amphi accepte", 8, 9), true, AdminUId, "Amphi accepte");
            AddTraitement(AddDemande(alpha, "ECOLE ALPHA", amphi, "RECTORAT", "Amphi refuse", 9, 10), false, AdminUId, "Amphi refuse");
            AddTraitement(AddDemande(alpha, "ECOLE ALPHA", amphi, "ECOLE BETA", "Autre admin", 10, 11), true, beta, "Autre admin");
        });
        TestApp.LogIn(host, TestApp.AdminUMail, TestApp.AdminUPass);

        // Only the two treatments made by the university admin are listed; the one by the other
        // admin is left out.
        var liste = host.Run("tap listtraitdeman.png");
        Assert.Contains("2 résultat(s)", liste);
        Assert.DoesNotContain("Autre admin", liste);
        Assert.Contains("ACCEPTÉE", host.Run("tap Réponse : 'Amphi accepte'"));
        host.Run("back");
        var detail = host.Run("tap Réponse : 'Amphi refuse'");
        Assert.Contains("REFUSÉE", detail);
        Assert.Contains("Réponse à Amphi refuse", detail);
    }
}
