using System;
using Microsoft.Maui.Controls;
using GeoCampus.Models;
using GeoCampus.Services;

namespace GeoCampus.Views;

public partial class ModifierInfra : ContentPage
{
    private readonly Infrastructure _infra;

    public ModifierInfra(Infrastructure infra)
    {
        InitializeComponent();
        _infra = infra;
        PreFill();
    }

    private void PreFill()
    {
        PageTitle.Text = $"‚úèÔ∏è Modifier : {_infra.Nom}";
        EntreeNom.Text = _infra.Nom;
        EntreeIcone.Text = _infra.IconEmoji;
        EntreeCouleur.Text = _infra.Color;
        // Missing coordinates show as empty fields, which the save handler turns into 0.
        EntreeLat.Text = _infra.Latitude?.ToString() ?? "";
        EntreeLng.Text = _infra.Longitude?.ToString() ?? "";
    }

    private async void OnGetGpsClicked(object? sender, EventArgs e)
    {
        try
        {
            var location = await Geolocation.Default.GetLocationAsync();
            // A null fix leaves the current coordinates untouched and shows no alert.
            if (location is null) return;

            // "F6" keeps six decimals, e.g. 48.856613, which the save handler parses back
            // unchanged.
            EntreeLat.Text = location.Latitude.ToString("F6");
            EntreeLng.Text = location.Longitude.ToString("F6");
        }
        catch
        {
            await DisplayAlert("Erreur", "Impossible d'obtenir votre position.", "OK");
        }
    }

    private async void OnValiderClicked(object? sender, EventArgs e)
    {
        var nom = EntreeNom.Text?.Trim();
        if (string.IsNullOrEmpty(nom))
        {
            await DisplayAlert("Erreur", "Le nom de l'infrastructure est obligatoire.", "OK");
            return;
        }

        // Commas become dots and parsing uses the invariant culture, so "48,8566" and "48.8566"
        // both read as 48.8566 whatever the device locale. A failed parse is ignored and leaves 0,
        // so blank or garbled coordinates are saved as 0 rather than rejected.
        double.TryParse(EntreeLat.Text?.Replace(",", "."),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var lat);
        double.TryParse(EntreeLng.Text?.Replace(",", "."),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var lng);

        var res = await InfrastructureService.Instance.ModifierInfrastructureAsync(
            _infra.InfraId, nom, lat, lng,
            EntreeIcone.Text?.Trim() ?? "üè¢",
            EntreeCouleur.Text?.Trim() ?? "#1976D2");

        if (res.Success)
        {
            await DisplayAlert("‚úÖ Modifi√©", res.Message, "OK");
            // Replacing MainPage with a new home page drops this page from the stack, so back
            // cannot return to it.
            Application.Current.MainPage = new NavigationPage(new HomePage(App.CurrentUser))
            {
                BarBackgroundColor = Color.FromArgb("#1976D2"),
                BarTextColor = Colors.White
            };
        }
        else
        {
            await DisplayAlert("Erreur", res.Message, "OK");
        }
    }

    private void OnAnnulerClicked(object? sender, EventArgs e)
    {
        Application.Current.MainPage = new NavigationPage(new HomePage(App.CurrentUser))
        {
            BarBackgroundColor = Color.FromArgb("#1976D2"),
            BarTextColor = Colors.White
        };
    }
}
