/*
 * Maps the Supabase table typedesurface, pairing an integer key with a name; the key is left out
 * of inserts.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("typedesurface")]
    public class TypeSurface : BaseModel
    {
        [PrimaryKey("idtypesurface", false)]
        public int IdTypeSurface { get; set; }

        [Column("nomtypesurface")]
        public string NomTypeSurface { get; set; } = string.Empty;
    }
}
