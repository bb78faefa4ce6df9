using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace GeoCampus.Models
{
    /// <summary>
    /// Coordinates in the map's spherical Mercator metres: Latitude is Y, Longitude is X.
    /// </summary>
    [Table("positiongeo")]
    public class PositionGeo : BaseModel
    {
        [PrimaryKey("idpositiongeo", false)]
        public int Id { get; set; }

        [Column("latitude")]
        public double Latitude { get; set; }

        [Column("longitude")]
        public double Longitude { get; set; }
    }
}
