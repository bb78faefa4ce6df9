/*
 * Local SQLite copy of typedesurface rows with the same column names; its key is not
 * auto-incremented.
 */
using SQLite;

namespace GeoCampus.Models
{
    [Table("typedesurface")]
    public class TypeSurfaceLite
    {
        [PrimaryKey, Column("idtypesurface")]
        public int IdTypeSurface { get; set; } = 0;

        [Column("nomtypesurface")]
        public string NomTypeSurface { get; set; } = string.Empty;
    }
}
