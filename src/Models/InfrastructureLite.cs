/*
 * Local SQLite row with the same fields as Infrastructure, mapped by sqlite-net attributes rather
 * than a base class.
 */
using SQLite;

namespace GeoCampus.Models
{
    [Table("infrastructure")]
    public class InfrastructureLite
    {
        /// <summary>
        /// There is no AutoIncrement, so every insert must supply the Id itself.
        /// </summary>
        [PrimaryKey, Column("Id")]
        public int Id { get; set; }

        [Column("Nom")]
        public string Nom { get; set; }

        [Column("Description")]
        public string Description { get; set; }

        [Column("DateCreationEcole")]
        public string DateCreationEcole { get; set; }

        [Column("NomDirigeant")]
        public string NomDirigeant { get; set; }

        [Column("IdPhotoDestination")]
        public int IdPhotoDestination { get; set; }

        [Column("IdPositionGeo")]
        public int IdPositionGeo { get; set; }
    }
}
