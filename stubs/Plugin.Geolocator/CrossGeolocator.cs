// Stand-in for Plugin.Geolocator.CrossGeolocator: the geolocator of the device (MAUI Essentials' Geolocation.Default).
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator;

public static class CrossGeolocator
{
    static readonly Lazy<IGeolocator> implementation = new(() => new GeolocatorImplementation(), LazyThreadSafetyMode.PublicationOnly);

    /// <summary>Le géolocalisateur de l'appareil.</summary>
    public static IGeolocator Current => implementation.Value;
}

/// <summary>
/// Écoute par le service de localisation de l'appareil (<see cref="Geolocation.Default"/>) :
/// LocationChanged devient PositionChanged, ListeningFailed devient PositionError.
/// </summary>
internal sealed class GeolocatorImplementation : IGeolocator
{
    readonly object gate = new();
    double minimumDistance;
    Location lastReported;
    bool subscribed;

    // Vrai entre un StartListeningAsync réussi et StopListeningAsync.
    bool listening;

    public event EventHandler<PositionEventArgs> PositionChanged;

    public event EventHandler<PositionErrorEventArgs> PositionError;

    /// <summary>
    /// includeHeading and listenerSettings are ignored in this stub, and accuracy is always Best,
    /// unlike the plugin, whose platform code uses them.
    /// </summary>
    public async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null)
    {
        if (minimumTime.TotalMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumTime));
        }

        if (minimumDistance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumDistance));
        }

        if (listening)
        {
            throw new InvalidOperationException("This Geolocator is already listening");
        }

        var geolocation = Geolocation.Default;
        lock (gate)
        {
            this.minimumDistance = minimumDistance;
            lastReported = null;
        }

        Subscribe(geolocation);
        bool started;
        try
        {
            started = await geolocation.StartListeningForegroundAsync(new GeolocationListeningRequest(GeolocationAccuracy.Best, minimumTime));
        }
        catch
        {
            Unsubscribe(geolocation);
            throw;
        }

        if (!started)
        {
            Unsubscribe(geolocation);
            return false;
        }

        listening = true;
        return true;
    }

    public Task<bool> StopListeningAsync()
    {
        var geolocation = Geolocation.Default;
        if (geolocation.IsListeningForeground)
        {
            geolocation.StopListeningForeground();
        }

        Unsubscribe(geolocation);
        listening = false;
        return Task.FromResult(true);
    }

    void Subscribe(IGeolocation geolocation)
    {
        if (subscribed)
        {
            return;
        }

        geolocation.LocationChanged += OnLocationChanged;
        geolocation.ListeningFailed += OnListeningFailed;
        subscribed = true;
    }

    void Unsubscribe(IGeolocation geolocation)
    {
        if (!subscribed)
        {
            return;
        }

        geolocation.LocationChanged -= OnLocationChanged;
        geolocation.ListeningFailed -= OnListeningFailed;
        subscribed = false;
    }

    void OnLocationChanged(object sender, GeolocationLocationChangedEventArgs e)
    {
        var location = e.Location;
        if (location is null)
        {
            return;
        }

        lock (gate)
        {
            // Comme le fournisseur de l'appareil : pas de nouvelle position sans déplacement suffisant.
            if (lastReported is not null && minimumDistance > 0 &&
                Location.CalculateDistance(lastReported, location, DistanceUnits.Kilometers) * 1000 < minimumDistance)
            {
                return;
            }

            lastReported = location;
        }

        PositionChanged?.Invoke(this, new PositionEventArgs(ToPosition(location)));
    }

    void OnListeningFailed(object sender, GeolocationListeningFailedEventArgs e)
    {
        var error = e.Error == Microsoft.Maui.Devices.Sensors.GeolocationError.Unauthorized
            ? Abstractions.GeolocationError.Unauthorized
            : Abstractions.GeolocationError.PositionUnavailable;

        // Après un échec le service n'écoute plus : l'écoute s'arrête aussi ici.
        var geolocation = Geolocation.Default;
        if (!geolocation.IsListeningForeground)
        {
            Unsubscribe(geolocation);
            listening = false;
        }

        PositionError?.Invoke(this, new PositionErrorEventArgs(error));
    }

    /// <summary>
    /// Only latitude and longitude are copied; the plugin's Position also holds time, accuracy,
    /// altitude, speed and heading, which are left unset here.
    /// </summary>
    static Position ToPosition(Location location) => new(location.Latitude, location.Longitude);
}
