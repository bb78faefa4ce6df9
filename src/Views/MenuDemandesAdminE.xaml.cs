using Microsoft.Maui.Controls;

namespace GeoCampus.Views
{
    public partial class MenuDemandesAdminE : ContentPage
    {
        public MenuDemandesAdminE()
        {
            // Construit l'arbre XAML, qui crée aussi le DashboardAdminEViewModel de la page.
            InitializeComponent();
        }
    }
}
