using Microsoft.Maui.Controls;

namespace GeoCampus.Views;

public partial class PagePrincipale : ContentPage
{
    /// <summary>
    /// Binding context is not set here; the page's bindings expect a PagePrincipalViewModel.
    /// </summary>
    public PagePrincipale()
    {
        // Must run first so named XAML elements like map and searcher exist.
        InitializeComponent();
    }
}
