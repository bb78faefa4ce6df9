using CommunityToolkit.Maui.Converters;
using GeoCampus.ViewModels;
using Mapsui.UI.Maui;

namespace GeoCampus.Views
{
    public partial class PagePrincipale : ContentPage
    {
        /// <summary>
        /// Builds the view before assigning the view model, so bindings resolve once against it.
        /// </summary>
        public PagePrincipale(PagePrincipalViewModel vm)
        {
            InitializeComponent();
            BindingContext = vm;
        }

        /// <summary>
        /// Everything after the search bar shares grid row 1; later children draw above the map.
        /// </summary>
        private void InitializeComponent()
        {
            var searchBar = new SearchBar();
            searchBar.SetBinding(SearchBar.TextProperty, nameof(PagePrincipalViewModel.Query));
            searchBar.SetBinding(VisualElement.IsEnabledProperty, nameof(PagePrincipalViewModel.IsNotBusy));

            var mapControl = new MapControl();
            mapControl.SetBinding(MapControl.MapProperty, nameof(PagePrincipalViewModel.DisplayedMap), BindingMode.TwoWay);

            var arrow = new Label
            {
                Text = "↑",
                FontSize = 40,
                HorizontalOptions = LayoutOptions.Center
            };
            arrow.SetBinding(VisualElement.RotationProperty, nameof(PagePrincipalViewModel.ArrowHead));

            var navigationPanel = new Border
            {
                Content = arrow,
                Padding = 8,
                BackgroundColor = Colors.White,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = 10
            };
            navigationPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(PagePrincipalViewModel.IsNavigating));
            navigationPanel.SetBinding(VisualElement.IsEnabledProperty, nameof(PagePrincipalViewModel.IsNotBusy));

            var updateButton = new Button { Text = "Mettre à jour" };
            updateButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding(nameof(PagePrincipalViewModel.IsNavigating), converter: new InvertedBoolConverter()));
            updateButton.SetBinding(VisualElement.IsEnabledProperty, nameof(PagePrincipalViewModel.IsNotBusy));
            updateButton.SetBinding(Button.CommandProperty, nameof(PagePrincipalViewModel.UpdateDbCommand));

            var updateIndicator = new ActivityIndicator();
            updateIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(PagePrincipalViewModel.IsUpdating));
            updateIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(PagePrincipalViewModel.IsUpdating));

            var stopButton = new Button { Text = "Arrêter" };
            stopButton.SetBinding(VisualElement.IsEnabledProperty, nameof(PagePrincipalViewModel.IsNotBusy));
            stopButton.SetBinding(Button.CommandProperty, nameof(PagePrincipalViewModel.StopNavigation));
            stopButton.SetBinding(VisualElement.IsVisibleProperty, nameof(PagePrincipalViewModel.IsNavigating));

            var myPositionButton = new Button { Text = "Ma position" };
            myPositionButton.SetBinding(VisualElement.IsEnabledProperty, nameof(PagePrincipalViewModel.IsNotBusy));
            myPositionButton.SetBinding(Button.CommandProperty, nameof(PagePrincipalViewModel.CommandMyPosition));
            var locationTrigger = new DataTrigger(typeof(Button))
            {
                Binding = new Binding(nameof(PagePrincipalViewModel.IsShowingLocation)),
                Value = true
            };
            locationTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.LightBlue });
            myPositionButton.Triggers.Add(locationTrigger);

            var zoomPlusButton = new Button { Text = "+" };
            zoomPlusButton.SetBinding(VisualElement.IsEnabledProperty, nameof(PagePrincipalViewModel.IsNotBusy));
            zoomPlusButton.SetBinding(Button.CommandProperty, nameof(PagePrincipalViewModel.ZoomPlusCommand));

            var zoomMinusButton = new Button { Text = "-" };
            zoomMinusButton.SetBinding(VisualElement.IsEnabledProperty, nameof(PagePrincipalViewModel.IsNotBusy));
            zoomMinusButton.SetBinding(Button.CommandProperty, nameof(PagePrincipalViewModel.ZoomMinusCommand));

            var buttons = new VerticalStackLayout
            {
                Spacing = 6,
                Margin = 10,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                Children = { updateButton, updateIndicator, stopButton, myPositionButton, zoomPlusButton, zoomMinusButton }
            };

            var resultsList = new CollectionView
            {
                SelectionMode = SelectionMode.Single,
                BackgroundColor = Colors.White,
                VerticalOptions = LayoutOptions.Start
            };
            resultsList.SetBinding(VisualElement.IsVisibleProperty, nameof(PagePrincipalViewModel.ShowList));
            resultsList.SetBinding(ItemsView.ItemsSourceProperty, nameof(PagePrincipalViewModel.Structures));
            resultsList.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(PagePrincipalViewModel.SelectedStructInSearch));
            resultsList.SetBinding(SelectableItemsView.SelectionChangedCommandProperty, nameof(PagePrincipalViewModel.CommandMoveToStructAndShowDetails));

            var resultsCount = new Label();
            resultsCount.SetBinding(Label.TextProperty, nameof(PagePrincipalViewModel.NumberOfSearchResults));

            var searchIndicator = new ActivityIndicator();
            searchIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(PagePrincipalViewModel.IsSearching));
            searchIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(PagePrincipalViewModel.IsSearching));

            var searchPanel = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Children = { resultsCount, searchIndicator, resultsList }
            };

            var busyIndicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(PagePrincipalViewModel.IsBusy));
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(PagePrincipalViewModel.IsBusy));

            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            grid.Add(searchBar, 0, 0);
            grid.Add(mapControl, 0, 1);
            grid.Add(navigationPanel, 0, 1);
            grid.Add(buttons, 0, 1);
            grid.Add(searchPanel, 0, 1);
            grid.Add(busyIndicator, 0, 1);

            Content = grid;
        }
    }
}
