// Stand-in for the Supabase C# client (Postgrest / Storage parts): works on a local PostgreSQL database and folder.
namespace Supabase.Storage
{
    public class StorageClient
    {
        private readonly string directory;
        private readonly string publicUrl;

        internal StorageClient(string directory, string publicUrl)
        {
            this.directory = directory;
            this.publicUrl = publicUrl;
        }

        public StorageFileApi From(string bucket) => new StorageFileApi(directory, publicUrl, bucket);
    }

    public class StorageFileApi
    {
        private readonly string directory;
        private readonly string publicUrl;
        private readonly string bucket;

        internal StorageFileApi(string directory, string publicUrl, string bucket)
        {
            this.directory = directory;
            this.publicUrl = publicUrl;
            this.bucket = bucket;
        }

        // Copie le fichier local vers DIR/bucket/path ; IOException s'il existe déjà sans Upsert.
        public async Task<string> Upload(string localFilePath, string supabasePath, FileOptions options = null)
        {
            string destination = LocalPath(supabasePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // options.ContentType is ignored here; the library sends it as the file's content
            // type.
            var mode = options?.Upsert == true ? FileMode.Create : FileMode.CreateNew;
            await using (var source = File.OpenRead(localFilePath))
            await using (var target = new FileStream(destination, mode, FileAccess.Write))
                await source.CopyToAsync(target);
            return bucket + "/" + supabasePath;
        }

        /// <summary>
        /// The library's URL has /object/public/ before the bucket; here it is only the configured
        /// base, the bucket and the path.
        /// </summary>
        public string GetPublicUrl(string path) => publicUrl + "/" + bucket + "/" + path;

        // Supprime les fichiers présents, ignore les absents ; renvoie ceux supprimés.
        public Task<List<FileObject>> Remove(List<string> paths)
        {
            var removed = new List<FileObject>();
            foreach (var path in paths)
            {
                string file = LocalPath(path);
                if (File.Exists(file))
                {
                    File.Delete(file);
                    removed.Add(new FileObject { Name = path });
                }
            }
            return Task.FromResult(removed);
        }

        private string LocalPath(string path) => Path.Combine(directory, bucket, path.TrimStart('/'));
    }

    public class FileOptions
    {
        public bool Upsert { get; set; }
        public string ContentType { get; set; }
    }

    public class FileObject
    {
        public string Name { get; set; }
    }
}
