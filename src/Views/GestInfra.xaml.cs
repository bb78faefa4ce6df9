/*
 * Defines a MAUI page whose constructor only builds its XAML-declared layout.
 */
using Microsoft.Maui.Controls;

namespace GeoCampus.Views
{
    public partial class GestInfra : ContentPage
    {
        public GestInfra()
        {
            InitializeComponent();
        }
    }
}
