using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("salle")]
    public class Salle : BaseModel
    {
        [PrimaryKey("idsalle", false)]
        public int Id { get; set; }

        [Column("nom")]
        public string Nom { get; set; } = string.Empty;

        [Column("description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Name of the structure that owns the room.
        /// </summary>
        [Column("proprio")]
        public string Proprio { get; set; } = string.Empty;

        [Column("contenance")]
        public int Contenance { get; set; }

        [Column("disponibilite")]
        public bool Disponibilite { get; set; }

        /// <summary>
        /// "n/a" marks an ordinary room; any other value is the type of a special room.
        /// </summary>
        [Column("tag")]
        public string Tag { get; set; } = "n/a";

        [Column("idphotodestination")]
        public int IdPhotoDestination { get; set; }

        [Column("idpositiongeo")]
        public int IdPositionGeo { get; set; }
    }
}
