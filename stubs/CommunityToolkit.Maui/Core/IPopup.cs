// Stand-in for CommunityToolkit.Maui.Core: the IPopup interface that Popup implements.
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core;

/// <summary>Ce qu'un popup expose à celui qui l'affiche.</summary>
public interface IPopup
{
    Color Color { get; }

    Size Size { get; }

    bool CanBeDismissedByTappingOutsideOfPopup { get; }

    /// <summary>Ferme le popup ; <paramref name="result"/> devient le résultat de ShowPopupAsync.</summary>
    Task CloseAsync(object result = null, CancellationToken token = default);
}
