/*
 * Builds the page from its markup, then binds it to the view model passed to the constructor.
 */
using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views
{
    public partial class EnregistrerInfra : ContentPage
    {
        // Nom de la page, posé par InitializeComponent (EnregistrerInfra.InitializeComponent.cs).
        private EnregistrerInfra EnreInfra;

        public EnregistrerInfra(EnregistrerInfraViewModel vm)
        {
            InitializeComponent();
            // The view model becomes the binding source for the page's elements.
            BindingContext = vm;
        }
    }
}
