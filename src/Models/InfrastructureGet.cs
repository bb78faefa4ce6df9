namespace GeoCampus.Models
{
    /// <summary>
    /// Adds coordinates and an image URL to the Infrastructure fields.
    /// </summary>
    public class InfrastructureGet : Infrastructure
    {
        public double Lat { get; set; }
        public double Lon { get; set; }

        public string ImURL { get; set; } = string.Empty;
    }
}
