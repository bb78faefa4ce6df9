// Stand-in for Plugin.Geolocator.Abstractions.IGeolocator: the listening part of the geolocator.
namespace Plugin.Geolocator.Abstractions;

public interface IGeolocator
{
    /// <summary>Nouvelle position reçue pendant l'écoute.</summary>
    event EventHandler<PositionEventArgs> PositionChanged;

    /// <summary>Erreur du service de localisation pendant l'écoute.</summary>
    event EventHandler<PositionErrorEventArgs> PositionError;

    /// <summary>
    /// Démarre l'écoute : une position au plus toutes les <paramref name="minimumTime"/>, et seulement
    /// si l'appareil s'est déplacé d'au moins <paramref name="minimumDistance"/> mètres.
    /// </summary>
    Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null);

    /// <summary>Arrête l'écoute.</summary>
    Task<bool> StopListeningAsync();
}
