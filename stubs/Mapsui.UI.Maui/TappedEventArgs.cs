// Stand-in for Mapsui.UI.TappedEventArgs: arguments of MapControl.SingleTap.
namespace Mapsui.UI;

public class TappedEventArgs : EventArgs
{
    public TappedEventArgs(MPoint screenPosition, int numOfTaps)
    {
        ScreenPosition = screenPosition;
        NumOfTaps = numOfTaps;
    }

    /// <summary>Position de l'appui à l'écran, en unités indépendantes de l'appareil.</summary>
    public MPoint ScreenPosition { get; }

    /// <summary>Nombre d'appuis (1 pour SingleTap).</summary>
    public int NumOfTaps { get; }

    /// <summary>Mis à vrai par un abonné qui a traité l'appui : la carte ne le traite pas alors.</summary>
    public bool Handled { get; set; }
}
