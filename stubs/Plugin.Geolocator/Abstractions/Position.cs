// Stand-in for Plugin.Geolocator.Abstractions.Position: one position fix (degrees).
namespace Plugin.Geolocator.Abstractions;

public class Position
{
    public Position(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    /// <summary>Latitude en degrés.</summary>
    public double Latitude { get; }

    /// <summary>Longitude en degrés.</summary>
    public double Longitude { get; }

    /// <summary>Vrai quand latitude et longitude ont été fournies : toute position de l'appareil les a.</summary>
    public bool HasLatitudeLongitude => true;
}
