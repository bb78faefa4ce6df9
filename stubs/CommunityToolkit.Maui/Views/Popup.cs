// Stand-in for CommunityToolkit.Maui.Views.Popup: a ContentView shown as a modal page by ShowPopupAsync.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// Popup : racine XAML (Resources, BindingContext, contenu, HorizontalOptions/VerticalOptions) avec
/// Color, Size et CanBeDismissedByTappingOutsideOfPopup. <see cref="PopupExtensions.ShowPopupAsync"/>
/// l'affiche dans une page modale jusqu'à <see cref="CloseAsync"/> ou jusqu'au retour système.
/// </summary>
public class Popup : ContentView, IPopup
{
    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(Popup), Colors.White);

    public static readonly BindableProperty SizeProperty =
        BindableProperty.Create(nameof(Size), typeof(Size), typeof(Popup), default(Size), propertyChanged: OnSizeChanged);

    public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
        BindableProperty.Create(nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

    PopupPresentation presentation;

    /// <summary>Couleur de fond du popup.</summary>
    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    /// <summary>Taille demandée du popup (largeur, hauteur).</summary>
    public Size Size
    {
        get => (Size)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>Un appui hors du popup le ferme-t-il (résultat null) ?</summary>
    public bool CanBeDismissedByTappingOutsideOfPopup
    {
        get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
        set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
    }

    /// <summary>
    /// Ferme le popup : retire sa page modale, puis termine la tâche de ShowPopupAsync avec
    /// <paramref name="result"/>. Sans effet si le popup n'est pas affiché.
    /// </summary>
    public async Task CloseAsync(object result = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var current = presentation;
        if (current is null)
        {
            return;
        }

        await current.CloseAsync(result);
    }

    static void OnSizeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // La taille demandée devient celle de la vue dans sa page.
        var popup = (Popup)bindable;
        var size = (Size)newValue;
        popup.WidthRequest = size.Width > 0 ? size.Width : -1;
        popup.HeightRequest = size.Height > 0 ? size.Height : -1;
    }

    internal Task<object> Show(Page owner, CancellationToken token)
    {
        if (presentation is not null)
        {
            throw new InvalidOperationException("Ce popup est déjà affiché.");
        }

        var current = new PopupPresentation(this, owner.Navigation);
        presentation = current;
        return current.ShowAsync(token);
    }

    internal void Detach(PopupPresentation ended)
    {
        if (ReferenceEquals(presentation, ended))
        {
            presentation = null;
        }
    }
}

/// <summary>La page modale qui porte un popup affiché (son Content est le popup).</summary>
internal sealed class PopupPage : ContentPage
{
    public PopupPage(Popup popup)
    {
        Popup = popup;
        Content = popup;
        BackgroundColor = Colors.Transparent;
        Padding = 0;
    }

    public Popup Popup { get; }
}

/// <summary>Un affichage d'un popup : sa page modale et la tâche rendue par ShowPopupAsync.</summary>
internal sealed class PopupPresentation
{
    readonly Popup popup;
    readonly INavigation navigation;
    readonly PopupPage page;
    readonly TaskCompletionSource<object> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    bool closingByCode;
    object pendingResult;
    Window window;
    bool pushed;

    public PopupPresentation(Popup popup, INavigation navigation)
    {
        this.popup = popup;
        this.navigation = navigation;
        page = new PopupPage(popup);
    }

    public async Task<object> ShowAsync(CancellationToken token)
    {
        using var registration = token.CanBeCanceled
            ? token.Register(() => _ = CloseAsync(null))
            : default;

        page.NavigatedFrom += OnPageNavigatedFrom;
        page.Disappearing += OnPageDisappearing;
        try
        {
            await navigation.PushModalAsync(page, false);
            pushed = true;
        }
        catch
        {
            Finish(null);
            throw;
        }

        window = page.Window;
        if (window is not null)
        {
            window.ModalPopped += OnWindowModalPopped;
        }

        // Fermé pendant l'ouverture (CloseAsync, jeton annulé) ou page déjà retirée : on termine ici.
        if (closingByCode)
        {
            await CloseAsync(pendingResult);
        }
        else if (!IsOnModalStack())
        {
            Finish(null);
        }

        return await completion.Task;
    }

    public async Task CloseAsync(object result)
    {
        if (completion.Task.IsCompleted)
        {
            return;
        }

        pendingResult = result;
        closingByCode = true;
        if (pushed && IsOnModalStack())
        {
            if (ReferenceEquals(navigation.ModalStack[^1], page))
            {
                await navigation.PopModalAsync(false);
            }
            else
            {
                // Des pages ont été ouvertes pendant que le popup était affiché (Shell les empile au-dessus
                // de sa page modale). Sur le téléphone le popup est un dialogue hors de la pile : ces pages
                // restent ouvertes quand il se ferme. On les retire, on ferme le popup, puis on les remet
                // (empilées, ou modales si elles l'étaient vraiment).
                var above = new List<Page>();
                while (navigation.ModalStack.Count > 0 && !ReferenceEquals(navigation.ModalStack[^1], page))
                {
                    above.Insert(0, await navigation.PopModalAsync(false));
                }
                await navigation.PopModalAsync(false);
                foreach (var reopened in above)
                {
                    if (Shell.GetPresentationMode(reopened).HasFlag(PresentationMode.Modal))
                        await navigation.PushModalAsync(reopened, false);
                    else
                        await navigation.PushAsync(reopened, false);
                }
            }
        }

        if (pushed)
        {
            Finish(result);
        }
    }

    bool IsOnModalStack() => navigation.ModalStack.Contains(page);

    void OnWindowModalPopped(object sender, ModalPoppedEventArgs e)
    {
        if (ReferenceEquals(e.Modal, page))
        {
            Finish(closingByCode ? pendingResult : null);
        }
    }

    void OnPageNavigatedFrom(object sender, NavigatedFromEventArgs e) => CheckStillShown();

    void OnPageDisappearing(object sender, EventArgs e)
    {
        CheckStillShown();
        // Disappearing peut précéder le retrait effectif de la pile : on revérifie ensuite.
        var dispatcher = page.Dispatcher ?? Application.Current?.Dispatcher;
        dispatcher?.Dispatch(CheckStillShown);
    }

    void CheckStillShown()
    {
        if (pushed && !IsOnModalStack())
        {
            Finish(closingByCode ? pendingResult : null);
        }
    }

    void Finish(object result)
    {
        if (!completion.TrySetResult(result))
        {
            return;
        }

        page.NavigatedFrom -= OnPageNavigatedFrom;
        page.Disappearing -= OnPageDisappearing;
        if (window is not null)
        {
            window.ModalPopped -= OnWindowModalPopped;
        }

        // Le popup quitte sa page pour pouvoir être réaffiché plus tard.
        if (ReferenceEquals(page.Content, popup))
        {
            page.Content = null;
        }

        popup.Detach(this);
    }
}
