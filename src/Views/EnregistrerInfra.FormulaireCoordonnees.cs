/*
 * Builds the coordinate input section of the EnregistrerInfra page in code, binding two numeric
 * fields, a save button and a busy spinner by property name to the page's binding context.
 */
using GeoCampus.ViewModels;

namespace GeoCampus.Views
{
    public partial class EnregistrerInfra : ContentPage
    {
        // Champs de saisie des coordonnées, bouton d'enregistrement et indicateur d'activité
        private View CreerFormulaireCoordonnees()
        {
            var entreeLatitude = new Entry { Placeholder = "Latitude", Keyboard = Keyboard.Numeric };
            // TwoWay lets typed text flow back into Latitude; the path is only a string, resolved
            // against whatever BindingContext the page holds at runtime.
            entreeLatitude.SetBinding(Entry.TextProperty, nameof(EnregistrerInfraViewModel.Latitude), BindingMode.TwoWay);
            // Disabled whenever IsNotBusy is false, so the value cannot change while work is in
            // progress.
            entreeLatitude.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));

            var entreeLongitude = new Entry { Placeholder = "Longitude", Keyboard = Keyboard.Numeric };
            entreeLongitude.SetBinding(Entry.TextProperty, nameof(EnregistrerInfraViewModel.Longitude), BindingMode.TwoWay);
            entreeLongitude.SetBinding(VisualElement.IsEnabledProperty, nameof(EnregistrerInfraViewModel.IsNotBusy));

            var boutonEnregistrer = new Button { Text = "Enregistrer" };
            // No IsEnabled binding here; whether the button can run is left to the command's
            // CanExecute.
            boutonEnregistrer.SetBinding(Button.CommandProperty, nameof(EnregistrerInfraViewModel.CommandEnregistrer));

            var indicateur = new ActivityIndicator();
            indicateur.SetBinding(ActivityIndicator.IsRunningProperty, nameof(EnregistrerInfraViewModel.IsBusy));
            // Bound to IsBusy twice so the spinner both animates and takes no space in the stack
            // when idle.
            indicateur.SetBinding(VisualElement.IsVisibleProperty, nameof(EnregistrerInfraViewModel.IsBusy));

            return new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    entreeLatitude,
                    entreeLongitude,
                    boutonEnregistrer,
                    indicateur
                }
            };
        }
    }
}
