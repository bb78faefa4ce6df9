/*
 * Maps a row of the local SQLite table surface: a name and description plus integer keys for its
 * type, photo and geographic position.
 */
using SQLite;

namespace GeoCampus.Models
{
    [Table("surface")]
    public class SurfaceLite
    {
        /// <summary>
        /// The key is not auto-incremented, so callers supply Id themselves.
        /// </summary>
        [PrimaryKey, Column("Id")]
        public int Id { get; set; }

        [Column("Nom")]
        public string Nom { get; set; }

        [Column("Description")]
        public string Description { get; set; }

        [Column("IdTypeSurface")]
        public int IdTypeSurface { get; set; }

        [Column("IdPhotoDestination")]
        public int IdPhotoDestination { get; set; }

        [Column("IdPositionGeo")]
        public int IdPositionGeo { get; set; }
    }
}
