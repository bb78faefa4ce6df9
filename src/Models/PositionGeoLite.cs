/*
 * Local SQLite row with the fields of PositionGeo; the Id is supplied, not generated.
 */
using SQLite;

namespace GeoCampus.Models
{
    [Table("positiongeo")]
    public class PositionGeoLite
    {
        [PrimaryKey, Column("Id")]
        public int Id { get; set; }

        [Column("Latitude")]
        public double Latitude { get; set; }

        [Column("Longitude")]
        public double Longitude { get; set; }
    }
}
