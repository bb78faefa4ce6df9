/*
 * Local SQLite row with the fields of Salle. Unlike Salle, the strings here have no initializers,
 * so they start null.
 */
using SQLite;

namespace GeoCampus.Models
{
    [Table("salle")]
    public class SalleLite
    {
        [PrimaryKey, Column("Id")]
        public int Id { get; set; }

        [Column("Nom")]
        public string Nom { get; set; }

        [Column("Description")]
        public string Description { get; set; }

        [Column("Proprio")]
        public string Proprio { get; set; }

        [Column("Contenance")]
        public int Contenance { get; set; }

        [Column("Disponibilite")]
        public bool Disponibilite { get; set; }

        /// <summary>
        /// Has no "n/a" default as Salle does, so Tag stays null until it is set.
        /// </summary>
        [Column("Tag")]
        public string Tag { get; set; }

        [Column("IdPhotoDestination")]
        public int IdPhotoDestination { get; set; }

        [Column("IdPositionGeo")]
        public int IdPositionGeo { get; set; }
    }
}
