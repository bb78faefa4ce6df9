/*
 * Maps a row of the Postgrest table infrastructure. The photo and position are held as ids that
 * match the primary key columns of photodestination and positiongeo.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("infrastructure")]
    public class Infrastructure : BaseModel
    {
        /// <summary>
        /// The false argument keeps the key out of inserted rows, so the database assigns it.
        /// </summary>
        [PrimaryKey("idinfrastructure", false)]
        public int Id { get; set; }

        [Column("nom")]
        public string Nom { get; set; } = string.Empty;

        [Column("description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Stored as text, "yyyy-MM-ddTHH:mm:ssZ".
        /// </summary>
        [Column("datecreationecole")]
        public string DateCreationEcole { get; set; } = string.Empty;

        [Column("nomdirigeant")]
        public string NomDirigeant { get; set; } = string.Empty;

        [Column("idphotodestination")]
        public int IdPhotoDestination { get; set; }

        [Column("idpositiongeo")]
        public int IdPositionGeo { get; set; }
    }
}
