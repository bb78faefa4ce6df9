using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    [Table("demande")]
    public class Demande : BaseModel
    {
        [PrimaryKey("iddemande", false)]
        public int Id { get; set; }

        [Column("objet")]
        public string Objet { get; set; } = string.Empty;

        [Column("messagedemande")]
        public string MessageDemande { get; set; } = string.Empty;

        /// <summary>
        /// Owner name of the sending account.
        /// </summary>
        [Column("nomecole")]
        public string NomEcole { get; set; } = string.Empty;

        /// <summary>
        /// Id of the sending account.
        /// </summary>
        [Column("idcompte")]
        public int IdCompte { get; set; }

        [Column("datedebut")]
        public string DateDebut { get; set; } = string.Empty;

        [Column("datefin")]
        public string DateFin { get; set; } = string.Empty;

        [Column("dateenvoie")]
        public string DateEnvoie { get; set; } = string.Empty;

        /// <summary>
        /// Id of the requested room.
        /// </summary>
        [Column("idstruct")]
        public int IdStruct { get; set; }

        /// <summary>
        /// Owner of the requested room, whose account receives the request.
        /// </summary>
        [Column("nomcomptereceveur")]
        public string NomCompteReceveur { get; set; } = string.Empty;
    }
}
