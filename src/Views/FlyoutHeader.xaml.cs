/*
 * Code-behind for a ContentView whose constructor loads its XAML-defined layout by calling
 * InitializeComponent.
 */
using Microsoft.Maui.Controls.Shapes;
namespace GeoCampus.Views;

public partial class FlyoutHeader : ContentView
{
    public FlyoutHeader()
    {
        InitializeComponent();
    }
}
