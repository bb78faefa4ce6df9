// Stand-in for CommunityToolkit.Maui.Behaviors.EmailValidationBehavior: checks an input's text as an e-mail address and styles it.
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CommunityToolkit.Maui.Behaviors;

/// <summary>
/// Valide le texte de la vue (Entry, Editor… : propriété Text) comme adresse e-mail selon
/// <see cref="Flags"/>, met à jour <see cref="IsValid"/> et applique
/// <see cref="ValidStyle"/> ou <see cref="InvalidStyle"/> à la vue.
/// </summary>
public class EmailValidationBehavior : BaseBehavior<VisualElement>
{
    public static readonly BindableProperty IsValidProperty =
        BindableProperty.Create(nameof(IsValid), typeof(bool), typeof(EmailValidationBehavior), true, BindingMode.OneWayToSource);

    public static readonly BindableProperty ValidStyleProperty =
        BindableProperty.Create(nameof(ValidStyle), typeof(Style), typeof(EmailValidationBehavior),
            propertyChanged: (b, _, _) => ((EmailValidationBehavior)b).UpdateStyle());

    public static readonly BindableProperty InvalidStyleProperty =
        BindableProperty.Create(nameof(InvalidStyle), typeof(Style), typeof(EmailValidationBehavior),
            propertyChanged: (b, _, _) => ((EmailValidationBehavior)b).UpdateStyle());

    public static readonly BindableProperty FlagsProperty =
        BindableProperty.Create(nameof(Flags), typeof(ValidationFlags), typeof(EmailValidationBehavior),
            ValidationFlags.ValidateOnUnfocusing | ValidationFlags.ForceMakeValidWhenFocused);

    // Partie locale « dot-atom » et domaine fait de labels (punycode accepté), TLD alphabétique.
    static readonly Regex emailPattern = new(
        @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@((?!-)[A-Za-z0-9-]{1,63}(?<!-)\.)+([A-Za-z]{2,63}|xn--[A-Za-z0-9-]{1,59})$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    static readonly IdnMapping idn = new();

    public bool IsValid
    {
        get => (bool)GetValue(IsValidProperty);
        set => SetValue(IsValidProperty, value);
    }

    public Style ValidStyle
    {
        get => (Style)GetValue(ValidStyleProperty);
        set => SetValue(ValidStyleProperty, value);
    }

    public Style InvalidStyle
    {
        get => (Style)GetValue(InvalidStyleProperty);
        set => SetValue(InvalidStyleProperty, value);
    }

    public ValidationFlags Flags
    {
        get => (ValidationFlags)GetValue(FlagsProperty);
        set => SetValue(FlagsProperty, value);
    }

    /// <summary>Vrai si <paramref name="value"/> est une adresse e-mail bien formée.</summary>
    static bool IsValidEmail(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        var at = text.LastIndexOf('@');
        if (at <= 0 || at == text.Length - 1 || text.Length > 254 || at > 64)
        {
            return false;
        }

        try
        {
            // Domaine internationalisé → forme ASCII avant le motif.
            var domain = idn.GetAscii(text[(at + 1)..]);
            return emailPattern.IsMatch(text[..at] + "@" + domain);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>Valide maintenant le texte de la vue et applique le style correspondant.</summary>
    public void ForceValidate()
    {
        if (View is null)
        {
            return;
        }

        IsValid = IsValidEmail(GetText(View));
        UpdateStyle();
    }

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        bindable.Focused += OnViewFocused;
        bindable.Unfocused += OnViewUnfocused;
        if (Flags.HasFlag(ValidationFlags.ValidateOnAttaching))
        {
            ForceValidate();
        }
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        bindable.Focused -= OnViewFocused;
        bindable.Unfocused -= OnViewUnfocused;
        base.OnDetachingFrom(bindable);
    }

    protected override void OnViewPropertyChanged(VisualElement sender, PropertyChangedEventArgs e)
    {
        base.OnViewPropertyChanged(sender, e);
        if (e.PropertyName == InputView.TextProperty.PropertyName && Flags.HasFlag(ValidationFlags.ValidateOnValueChanged))
        {
            ForceValidate();
        }
    }

    void OnViewFocused(object sender, FocusEventArgs e)
    {
        if (Flags.HasFlag(ValidationFlags.ForceMakeValidWhenFocused))
        {
            IsValid = true;
            UpdateStyle();
        }
        else if (Flags.HasFlag(ValidationFlags.ValidateOnFocusing))
        {
            ForceValidate();
        }
    }

    void OnViewUnfocused(object sender, FocusEventArgs e)
    {
        if (Flags.HasFlag(ValidationFlags.ValidateOnUnfocusing))
        {
            ForceValidate();
        }
    }

    void UpdateStyle()
    {
        var view = View;
        if (view is null)
        {
            return;
        }

        var style = IsValid ? ValidStyle : InvalidStyle;
        if (style is not null)
        {
            view.Style = style;
        }
    }

    static string GetText(VisualElement view) => view switch
    {
        InputView input => input.Text,
        _ => view.GetType().GetProperty("Text")?.GetValue(view) as string
    };
}
