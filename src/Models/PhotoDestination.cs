using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("photodestination")]
    public class PhotoDestination : BaseModel
    {
        [PrimaryKey("idphotodestination", false)]
        public int Id { get; set; }

        /// <summary>
        /// Public URL of the photo in the storage bucket.
        /// </summary>
        [Column("cheminversdestination")]
        public string CheminVersDestination { get; set; } = string.Empty;
    }
}
