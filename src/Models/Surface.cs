/*
 * Maps a row of the Postgrest table surface. Like Infrastructure, it points to its photo and its
 * position by id.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("surface")]
    public class Surface : BaseModel
    {
        /// <summary>
        /// The false argument leaves the key to the database on insert.
        /// </summary>
        [PrimaryKey("idsurface", false)]
        public int Id { get; set; }

        [Column("nom")]
        public string Nom { get; set; } = string.Empty;

        [Column("description")]
        public string Description { get; set; } = string.Empty;

        [Column("idtypesurface")]
        public int IdTypeSurface { get; set; }

        [Column("idphotodestination")]
        public int IdPhotoDestination { get; set; }

        [Column("idpositiongeo")]
        public int IdPositionGeo { get; set; }
    }
}
