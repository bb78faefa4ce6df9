using System.Runtime.CompilerServices;
using GeoCampus.Host;
using Npgsql;
using Xunit;

// Les tests partagent l'état statique de MAUI et de l'app : un seul à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeoCampus.Tests;

/// <summary>
/// Starts GeoCampus in the console host, as `dotnet run --project host` does, on fresh Supabase tables:
/// src/DBs/supabase.sql applied in the PostgreSQL schema GEOCAMPUS_TEST_SCHEMA (default gc_tests) of the
/// database that stubs/services.sh started.
/// </summary>
public static class TestApp
{
    public const string SuperAdminMail = "superadmin@geocampus.example", SuperAdminPass = "SuperAdmin#2024";
    public const string AdminUMail = "adminu@geocampus.example", AdminUPass = "AdminU#2024";
    // Centre du campus (mètres Mercator) et le même point en degrés.
    public const double CentreLat = 828004.2, CentreLon = 1508009.2;

    private static readonly string Schema = Environment.GetEnvironmentVariable("GEOCAMPUS_TEST_SCHEMA") ?? "gc_tests";
    private static readonly string Database = (Environment.GetEnvironmentVariable("SUPABASE_DB")
        ?? "Host=127.0.0.1;Port=5432;Username=geocampus;Password=geocampus;Database=geocampus") + ";Search Path=" + Schema;

    public static string RepoFile(string path, [CallerFilePath] string here = "")
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(here));
        while (!File.Exists(Path.Combine(dir.FullName, path))) dir = dir.Parent;
        return Path.Combine(dir.FullName, path);
    }

    public static string MailDir => Environment.GetEnvironmentVariable("GEOCAMPUS_MAIL_DIR") ?? "/tmp/geocampus/mail";
    public static string StorageDir => Environment.GetEnvironmentVariable("SUPABASE_STORAGE_DIR") ?? "/tmp/geocampus/storage";

    /// <summary>Resets the tables, lets <paramref name="arrange"/> put rows in them and <paramref name="local"/>
    /// fill the new app data folder, then starts the app and returns the host showing the home page.</summary>
    public static AppHost Start(Action arrange = null, Action<string> local = null)
    {
        Environment.SetEnvironmentVariable("SUPABASE_DB", Database);
        Exec($"CREATE SCHEMA IF NOT EXISTS {Schema}");
        Exec(File.ReadAllText(RepoFile("src/DBs/supabase.sql")));
        arrange?.Invoke();
        var appData = Directory.CreateTempSubdirectory("geocampus-test-").FullName;
        local?.Invoke(appData);
        var host = new AppHost(appData);
        host.Start();
        return host;
    }

    /// <summary>Runs SQL with positional parameters ($1, $2…) and returns the first column of the first row.</summary>
    public static object Exec(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(Database);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
    }

    public static long Count(string sql, params object[] values) => Convert.ToInt64(Exec(sql, values));

    /// <summary>A photo file in the storage bucket, returned as its public URL.</summary>
    public static string StorePhoto(string name)
    {
        Directory.CreateDirectory(Path.Combine(StorageDir, "photos"));
        File.Copy(RepoFile("src/Resources/Images/defaultim.png"), Path.Combine(StorageDir, "photos", name), true);
        return (Environment.GetEnvironmentVariable("SUPABASE_STORAGE_URL") ?? "http://127.0.0.1:8089") + "/photos/" + name;
    }

    private static int Position(double lat, double lon, string photo, out int idPhoto)
    {
        idPhoto = (int)Exec("INSERT INTO photodestination (cheminversdestination) VALUES ($1) RETURNING idphotodestination", StorePhoto(photo));
        return (int)Exec("INSERT INTO positiongeo (latitude, longitude) VALUES ($1, $2) RETURNING idpositiongeo", lat, lon);
    }

    public static int AddInfra(string nom, double lat, double lon, string dirigeant = "M. LE DOYEN", string date = "2001-09-15T00:00:00Z")
    {
        var pos = Position(lat, lon, $"infra-{Guid.NewGuid():N}.png", out var photo);
        return (int)Exec("INSERT INTO infrastructure (nom, description, datecreationecole, nomdirigeant, idphotodestination, idpositiongeo) " +
            "VALUES ($1, $2, $3, $4, $5, $6) RETURNING idinfrastructure", nom, "Description de " + nom, date, dirigeant, photo, pos);
    }

    public static int AddSalle(string nom, double lat, double lon, string proprio, int contenance = 50, string tag = "n/a")
    {
        var pos = Position(lat, lon, $"salle-{Guid.NewGuid():N}.png", out var photo);
        return (int)Exec("INSERT INTO salle (nom, description, proprio, contenance, disponibilite, tag, idphotodestination, idpositiongeo) " +
            "VALUES ($1, $2, $3, $4, true, $5, $6, $7) RETURNING idsalle", nom, "Description de " + nom, proprio, contenance, tag, photo, pos);
    }

    public static int AddSurface(string nom, double lat, double lon, int idTypeSurface = 1)
    {
        var pos = Position(lat, lon, $"surface-{Guid.NewGuid():N}.png", out var photo);
        return (int)Exec("INSERT INTO surface (nom, description, idtypesurface, idphotodestination, idpositiongeo) " +
            "VALUES ($1, $2, $3, $4, $5) RETURNING idsurface", nom, "Description de " + nom, idTypeSurface, photo, pos);
    }

    /// <summary>A school admin account (type 2) for that owner.</summary>
    public static int AddAccount(string mail, string password, string proprietaire, int type = 2)
    {
        return (int)Exec("INSERT INTO compte (email, motdepasse, proprietaire, idtypecompte) VALUES ($1, encode(sha256(convert_to($2, 'UTF8')), 'hex'), $3, $4) RETURNING idcompte",
            mail, password, proprietaire, type);
    }

    /// <summary>The messages the SMTP sink received for this address.</summary>
    public static List<string> MailsTo(string address)
    {
        return Directory.Exists(MailDir)
            ? Directory.GetFiles(MailDir, "*.eml").Select(File.ReadAllText)
                .Where(m => m.Contains(address, StringComparison.OrdinalIgnoreCase)).ToList()
            : [];
    }

    /// <summary>Flyout « Se Connecter », then the account's e-mail and password, then CONNEXION.</summary>
    public static string LogIn(AppHost host, string mail, string password)
    {
        host.Run("menu");
        host.Run("tap Se Connecter");
        host.Run("type 1 " + mail);
        host.Run("type 2 " + password);
        return host.Run("tap CONNEXION");
    }
}
