// Stand-in for Plugin.Geolocator.Abstractions.ListenerSettings and ActivityType: listening options.
namespace Plugin.Geolocator.Abstractions;

public enum ActivityType
{
    Other,
    AutomotiveNavigation,
    Fitness,
    OtherNavigation
}

public class ListenerSettings
{
    public ActivityType ActivityType { get; set; } = ActivityType.Other;

    public bool AllowBackgroundUpdates { get; set; }

    public bool DeferLocationUpdates { get; set; }

    public bool ListenForSignificantChanges { get; set; }

    public bool PauseLocationUpdatesAutomatically { get; set; } = true;
}
