using GeoCampus.Models;
using GeoCampus.Services;
using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

/// <summary>
/// Page MAUI de saisie / modification d'une infrastructure.
/// </summary>
public partial class ModifierInfra : ContentPage
{
    /// <summary>
    /// Parameterless, so the page can be created from XAML or by Shell routing.
    /// </summary>
    public ModifierInfra()
    {
        // Must run first: it builds the XAML elements the page code uses.
        InitializeComponent();
    }
}
