// Stand-in for Plugin.Geolocator.Abstractions event arguments and errors.
namespace Plugin.Geolocator.Abstractions;

public class PositionEventArgs : EventArgs
{
    public PositionEventArgs(Position position)
    {
        Position = position ?? throw new ArgumentNullException(nameof(position));
    }

    public Position Position { get; }
}

public enum GeolocationError
{
    /// <summary>Le service ne peut pas fournir de position.</summary>
    PositionUnavailable,

    /// <summary>L'application n'a pas le droit d'accéder à la position.</summary>
    Unauthorized
}

public class PositionErrorEventArgs : EventArgs
{
    public PositionErrorEventArgs(GeolocationError error)
    {
        Error = error;
    }

    public GeolocationError Error { get; }
}
