// Stand-in for the Supabase C# client (Postgrest / Storage parts): works on a local PostgreSQL database and folder.
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using Supabase.Storage;

namespace Supabase
{
    public class SupabaseOptions
    {
        public bool AutoConnectRealtime { get; set; }
    }

    public class Client
    {
        private readonly string connectionString;

        // url et key ne servent pas : SUPABASE_DB et SUPABASE_STORAGE_* disent où sont les données.
        public Client(string supabaseUrl, string supabaseKey, SupabaseOptions options = null)
        {
            connectionString = Setting("SUPABASE_DB", "Host=127.0.0.1;Port=5432;Username=geocampus;Password=geocampus;Database=geocampus");
            Storage = new StorageClient(
                Setting("SUPABASE_STORAGE_DIR", "/tmp/geocampus/storage"),
                Setting("SUPABASE_STORAGE_URL", "http://127.0.0.1:8089"));
        }

        public StorageClient Storage { get; }

        public Table<T> From<T>() where T : BaseModel, new() => new Table<T>(connectionString);

        private static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
