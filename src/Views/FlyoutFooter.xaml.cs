/*
 * Code-behind for a ContentView whose constructor builds its XAML-declared content through
 * InitializeComponent.
 */
using Microsoft.Maui.Controls.Shapes;
namespace GeoCampus.Views;

public partial class FlyoutFooter : ContentView
{
    public FlyoutFooter()
    {
        InitializeComponent();
    }
}
