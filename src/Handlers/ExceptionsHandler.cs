/*
 * Appends an exception's message, stack trace and local time, then a dashed separator, to an error
 * log under the app data folder.
 */
namespace GeoCampus.Handlers
{
    public static class ExceptionsHandler
    {
        private static string LogFilePath = Path.Combine(FileSystem.AppDataDirectory, "Logs\\Errors.log");

        /// <summary>
        /// The writer opens the file in append mode, so records pile up across calls, and is
        /// disposed when the method returns; the Logs folder must already exist.
        /// </summary>
        public static void LogException(Exception exception)
        {
            // Crée un flux d'écriture pour le fichier de log
            using StreamWriter writer = new(LogFilePath, true);

            writer.WriteLine("Exception message : " + "\n" +
                exception.Message);
            writer.WriteLine("Stack trace : " + "\n" + exception.StackTrace);
            writer.WriteLine("Date / Time : " + "\n" + DateTime.Now);
            writer.WriteLine("-------------------------------------------------------------------");
        }
    }
}
