namespace GeoCampus.Models
{
    /// <summary>
    /// Adds coordinates and an image URL to the Salle fields.
    /// </summary>
    public class SalleGet : Salle
    {
        public double Lat { get; set; }
        public double Lon { get; set; }

        public string ImURL { get; set; } = string.Empty;
    }
}
