/*
 * Code-behind for a XAML content page that only loads its markup-defined layout.
 */
namespace GeoCampus.Views;

public partial class GestCompte : ContentPage
{
    public GestCompte()
    {
        InitializeComponent();
    }
}
