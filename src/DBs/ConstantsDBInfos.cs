using SQLite;

namespace GeoCampus.DBs
{
    public static class ConstantsDBInfos
    {
        public const string DatabaseFilename = "GeoCampus.db3";

        public const SQLiteOpenFlags Flags =
            // open the database in read/write mode
            SQLiteOpenFlags.ReadWrite |
            // Create the database if it doesn't exist
            SQLiteOpenFlags.Create |
            // Enable multi-threaded database access
            SQLiteOpenFlags.SharedCache;

        /// <summary>
        /// Recomputed on each access from the app's private data directory.
        /// </summary>
        public static string DatabasePath =>
            Path.Combine(FileSystem.AppDataDirectory, DatabaseFilename);
    }
}
