// Stand-in for CommunityToolkit.Maui.Views.PopupExtensions: ShowPopupAsync shows a Popup as a modal page.
namespace CommunityToolkit.Maui.Views;

public static class PopupExtensions
{
    /// <summary>
    /// Affiche <paramref name="popup"/> dans une page modale (un ContentPage dont le Content est le
    /// popup, poussé par page.Navigation.PushModalAsync). La tâche se termine avec le résultat passé à
    /// <see cref="Popup.CloseAsync"/>, ou avec null si la page modale est retirée autrement (retour système).
    /// </summary>
    public static Task<object> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(popup);
        token.ThrowIfCancellationRequested();
        return popup.Show(page, token);
    }
}
