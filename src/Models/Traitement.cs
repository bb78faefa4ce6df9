/*
 * Maps a row of the Supabase Postgrest table traitement, tying IdDemande and IdCompte to a boolean
 * verdict, a reply message, an object and a date.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("traitement")]
    public class Traitement : BaseModel
    {
        /// <summary>
        /// The false argument keeps the key out of inserts.
        /// </summary>
        [PrimaryKey("idtraitement", false)]
        public int IdTraitement { get; set; }

        [Column("verdict")]
        public bool Verdict { get; set; }

        /// <summary>
        /// The date stays a plain string, so its format is whatever is written or returned.
        /// </summary>
        [Column("datedutraitement", ignoreOnInsert: false)]
        public string DateDuTraitement { get; set; } = string.Empty;

        [Column("idcompte", ignoreOnInsert: false)]
        public int IdCompte { get; set; }

        [Column("messagedereponse", ignoreOnInsert: false)]
        public string MessageDeReponse { get; set; } = string.Empty;

        [Column("objet", ignoreOnInsert: false)]
        public string Objet { get; set; } = string.Empty;

        [Column("iddemande", ignoreOnInsert: false)]
        public int IdDemande { get; set; }
    }
}
