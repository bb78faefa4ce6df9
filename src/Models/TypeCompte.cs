/*
 * Maps the Supabase table typecompte, pairing an integer key with a name; the key is left out of
 * inserts.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("typecompte")]
    public class TypeCompte : BaseModel
    {
        [PrimaryKey("idtypecompte", false)]
        public int IdTypeCompte { get; set; }

        [Column("nomtypecompte")]
        public string NomTypeCompte { get; set; } = string.Empty;
    }
}
