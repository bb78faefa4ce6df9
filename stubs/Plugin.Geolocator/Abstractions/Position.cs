// Stand-in for Plugin.Geolocator.Abstractions.Position: one position fix (degrees, metres).
namespace Plugin.Geolocator.Abstractions;

public class Position
{
    double latitude;
    double longitude;
    bool hasLatitude;
    bool hasLongitude;

    public Position()
    {
    }

    public Position(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    /// <summary>Latitude en degrés (-90..90).</summary>
    public double Latitude
    {
        get => latitude;
        set
        {
            if (value < -90 || value > 90)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Latitude must be between -90 and 90 degrees.");
            }

            latitude = value;
            hasLatitude = true;
        }
    }

    /// <summary>Longitude en degrés (-180..180).</summary>
    public double Longitude
    {
        get => longitude;
        set
        {
            if (value < -180 || value > 180)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Longitude must be between -180 and 180 degrees.");
            }

            longitude = value;
            hasLongitude = true;
        }
    }

    /// <summary>Vrai quand latitude et longitude ont été fournies.</summary>
    public bool HasLatitudeLongitude => hasLatitude && hasLongitude;
}
