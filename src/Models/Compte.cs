using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("compte")]
    public class Compte : BaseModel
    {
        [PrimaryKey("idcompte", false)]
        public int IdCompte { get; set; }

        [Column("email")]
        public string EMail { get; set; } = string.Empty;

        /// <summary>
        /// SHA-256 hash of the password, never the password itself.
        /// </summary>
        [Column("motdepasse")]
        public string MotDePasse { get; set; } = string.Empty;

        /// <summary>
        /// Name of the structure owner the account speaks for.
        /// </summary>
        [Column("proprietaire")]
        public string Proprietaire { get; set; } = string.Empty;

        /// <summary>
        /// 0 super admin, 1 university admin (AdminU), 2 school admin (AdminE).
        /// </summary>
        [Column("idtypecompte")]
        public int IdTypeCompte { get; set; }
    }
}
