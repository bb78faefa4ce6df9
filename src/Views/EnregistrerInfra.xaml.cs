using GeoCampus.ViewModels;
using Microsoft.Maui.Controls;

namespace GeoCampus.Views
{
    public partial class EnregistrerInfra : ContentPage
    {
        /// <summary>
        /// View model arrives by constructor injection, so the page needs DI registration.
        /// </summary>
        public EnregistrerInfra(EnregistrerInfraViewModel vm)
        {
            InitializeComponent();
            // Set after InitializeComponent so XAML bindings resolve against this view model.
            BindingContext = vm;
        }
    }
}
