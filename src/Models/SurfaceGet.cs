/*
 * Adds latitude, longitude and an image URL string to a Surface.
 */
namespace GeoCampus.Models
{
    public class SurfaceGet : Surface
    {
        public double Lat { get; set; }
        public double Lon { get; set; }

        public string ImURL { get; set; } = string.Empty;
    }
}
