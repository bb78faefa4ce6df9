/*
 * Builds the infrastructure-registration page in code and stores the page in EnreInfra. The page's
 * Loaded event runs the binding context's CommandLoadLists. A ConditionalView bound to
 * SelectedTypeIndex receives four alternative field stacks (Ecole, Salle, SallePartie, Surface).
 * The photo tap and the save button call view-model commands. Almost every input binds IsEnabled
 * to IsNotBusy, so the form locks while the view model is busy.
 */
using CommunityToolkit.Maui.Behaviors;
using GeoCampus.Convertisseur;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace GeoCampus.Views;


public partial class EnregistrerInfra : ContentPage
{
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(EnreInfra))]
    private void InitializeComponent()
    {
        EnreInfra = this;
        Title = "EnregistrerInfra";

        var loadedBehavior = new EventToCommandBehavior { EventName = "Loaded" };
        loadedBehavior.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: this));
        loadedBehavior.SetBinding(EventToCommandBehavior.CommandProperty, new Binding("BindingContext.CommandLoadLists", source: this));
        Behaviors.Add(loadedBehavior);

        var titleGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(80))
            }
        };
        var titleLabel = new Label
        {
            Text = "Enregistrer une infrastructure",
            FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        Grid.SetColumn(titleLabel, 0);
        titleGrid.Children.Add(titleLabel);
        Shell.SetTitleView(this, titleGrid);

        var rootGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star),
                new RowDefinition(new GridLength(50))
            }
        };

        var formStack = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(20, 0, 20, 20),
            Spacing = 15
        };
        Grid.SetRow(formStack, 0);
        Grid.SetRowSpan(formStack, 3);

        // Photo
        var photoGrid = new Grid();
        var photoBorder = new Border
        {
            HeightRequest = 200,
            StrokeShape = new RoundRectangle { CornerRadius = 50 },
            Margin = new Thickness(20),
            StrokeThickness = 2
        };
        photoBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "BgColor1");
        photoBorder.SetDynamicResource(Border.StrokeProperty, "BgColor3");
        photoBorder.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        var photoTap = new TapGestureRecognizer
        {
            NumberOfTapsRequired = 1,
            Buttons = ButtonsMask.Primary
        };
        photoTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("CommandImageTap"));
        photoBorder.GestureRecognizers.Add(photoTap);
        var photoImage = new Image { Aspect = Aspect.AspectFill };
        photoImage.SetBinding(Image.SourceProperty, new Binding("PathToImage", BindingMode.TwoWay));
        photoBorder.Content = photoImage;
        photoGrid.Children.Add(photoBorder);

        var photoLabel = new Label
        {
            Text = "Photo",
            Margin = new Thickness(-20),
            FontSize = 30,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End
        };
        photoLabel.SetDynamicResource(Label.TextColorProperty, "BgColor3");
        photoGrid.Children.Add(photoLabel);
        formStack.Children.Add(photoGrid);

        // Nom
        var nomStack = new VerticalStackLayout { Spacing = 15 };
        nomStack.Children.Add(new Label { Text = "Nom : ", VerticalOptions = LayoutOptions.Center });
        var nomBorder = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            HorizontalOptions = LayoutOptions.Start
        };
        var nomEntry = new Entry
        {
            Placeholder = "Entrez le nom de l'infrastructure",
            HorizontalTextAlignment = TextAlignment.Start
        };
        nomEntry.SetBinding(Entry.TextProperty, new Binding("NomField"));
        nomEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        nomBorder.Content = nomEntry;
        nomStack.Children.Add(nomBorder);
        formStack.Children.Add(nomStack);

        // Description
        formStack.Children.Add(new Label { Text = "Description :" });
        var descriptionBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        var descriptionEditor = new Editor
        {
            Placeholder = "Entrez la description de l’infrastructure.                                 PS : Celle-ci sera lue par les utilisateurs de GeoCampus",
            HeightRequest = 200
        };
        descriptionEditor.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        descriptionEditor.SetBinding(Editor.TextProperty, new Binding("DescripField"));
        descriptionBorder.Content = descriptionEditor;
        formStack.Children.Add(descriptionBorder);

        // Type
        var typeStack = new VerticalStackLayout { Spacing = 15 };
        typeStack.Children.Add(new Label { Text = "Type :" });
        var typeBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        var typePicker = new Picker { Title = "Choisissez le type de l'infrastructure" };
        typePicker.SetBinding(Picker.ItemsSourceProperty, new Binding("TypesInfra"));
        typePicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        typePicker.SetBinding(Picker.SelectedIndexProperty, new Binding("SelectedTypeIndex", BindingMode.TwoWay));
        typePicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedType", BindingMode.OneWayToSource));
        typeBorder.Content = typePicker;
        typeStack.Children.Add(typeBorder);
        formStack.Children.Add(typeStack);

        var firstSeparator = new Line { X2 = 250 };
        firstSeparator.SetValue(Shape.StrokeProperty, FindStaticResource("BgColor3"));
        formStack.Children.Add(firstSeparator);

        // Champs selon le type
        var conditionalView = new ConditionalView();
        conditionalView.SetBinding(ConditionalView.ConditionProperty, new Binding("SelectedTypeIndex"));

        // Ecole
        var ecoleStack = new VerticalStackLayout { Spacing = 15 };
        var dateStack = new VerticalStackLayout { Spacing = 15 };
        dateStack.Children.Add(new Label { Text = "Date de création :" });
        var dateBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        var datePicker = new DatePicker();
        datePicker.SetBinding(DatePicker.DateProperty, new Binding("DateCreationEcole", BindingMode.TwoWay));
        datePicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        dateBorder.Content = datePicker;
        dateStack.Children.Add(dateBorder);
        ecoleStack.Children.Add(dateStack);

        ecoleStack.Children.Add(new Label { Text = "Nom du Dirigeant :" });
        var dirigeantBorder = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            HorizontalOptions = LayoutOptions.Start
        };
        var dirigeantEntry = new Entry
        {
            Placeholder = "Entrez le nom de son dirigeant",
            HorizontalTextAlignment = TextAlignment.Start
        };
        dirigeantEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        dirigeantEntry.SetBinding(Entry.TextProperty, new Binding("NomDirigeant"));
        dirigeantBorder.Content = dirigeantEntry;
        ecoleStack.Children.Add(dirigeantBorder);
        conditionalView.SetValue(ConditionalView.EcoleProperty, ecoleStack);

        // Salle
        var salleStack = new VerticalStackLayout { Spacing = 15 };
        salleStack.Children.Add(CreateProprietaireStack());
        salleStack.Children.Add(new Label { Text = "Contenance :" });
        salleStack.Children.Add(CreateContenanceBorder("Contenance"));
        conditionalView.SetValue(ConditionalView.SalleProperty, salleStack);

        // Salle partie
        var sallePartieStack = new VerticalStackLayout { Spacing = 15 };
        sallePartieStack.Children.Add(CreateProprietaireStack());
        sallePartieStack.Children.Add(new Label { Text = "Contenance :" });
        sallePartieStack.Children.Add(CreateContenanceBorder("Contenance2"));
        sallePartieStack.Children.Add(new Label { Text = "Tag :" });
        var tagBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        var tagPicker = new Picker { Title = "Type de salle" };
        tagPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("TypesDeSalle"));
        tagPicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        tagPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("SelectedTypeSalleIndex", BindingMode.TwoWay));
        tagPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedTypeSalle", BindingMode.OneWayToSource));
        tagBorder.Content = tagPicker;
        sallePartieStack.Children.Add(tagBorder);
        conditionalView.SetValue(ConditionalView.SallePartiProperty, sallePartieStack);

        // Surface
        var surfaceStack = new VerticalStackLayout { Spacing = 15 };
        surfaceStack.Children.Add(new Label { Text = "Type de surface :" });
        var surfaceBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        var surfacePicker = new Picker { Title = "Qu’y a-t-il sur cette surface ?" };
        surfacePicker.SetBinding(Picker.ItemsSourceProperty, new Binding("TypesDeSurface"));
        surfacePicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        surfacePicker.SetBinding(Picker.SelectedIndexProperty, new Binding("SelectedSurfaceIndex", BindingMode.TwoWay));
        surfacePicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedSurface", BindingMode.OneWayToSource));
        surfaceBorder.Content = surfacePicker;
        surfaceStack.Children.Add(surfaceBorder);
        conditionalView.SetValue(ConditionalView.SurfaceProperty, surfaceStack);

        formStack.Children.Add(conditionalView);

        var secondSeparator = new Line { X2 = 250 };
        secondSeparator.SetValue(Shape.StrokeProperty, FindStaticResource("BgColor3"));
        formStack.Children.Add(secondSeparator);

        // Position géographique
        formStack.Children.Add(new Label { Text = "Position géographique :" });
        var positionGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(50)),
                new ColumnDefinition(GridLength.Star)
            },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        var latitudeBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        Grid.SetColumn(latitudeBorder, 0);
        var latitudeEntry = new Entry
        {
            Placeholder = "Latitude",
            HorizontalOptions = LayoutOptions.Start,
            Keyboard = Keyboard.Numeric
        };
        latitudeEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        latitudeEntry.SetBinding(Entry.TextProperty, new Binding("Latitude"));
        latitudeBorder.Content = latitudeEntry;
        positionGrid.Children.Add(latitudeBorder);

        var separatorLabel = new Label
        {
            Text = " / ",
            FontSize = 20,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(separatorLabel, 1);
        positionGrid.Children.Add(separatorLabel);

        var longitudeBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        Grid.SetColumn(longitudeBorder, 2);
        var longitudeEntry = new Entry
        {
            Placeholder = "Longitude",
            HorizontalTextAlignment = TextAlignment.End,
            HorizontalOptions = LayoutOptions.End,
            Keyboard = Keyboard.Numeric
        };
        longitudeEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        longitudeEntry.SetBinding(Entry.TextProperty, new Binding("Longitude"));
        longitudeBorder.Content = longitudeEntry;
        positionGrid.Children.Add(longitudeBorder);
        formStack.Children.Add(positionGrid);

        // Enregistrer
        var saveGrid = new Grid();
        var saveBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 30 } };
        var saveButton = new Button { Text = "ENREGISTRER" };
        saveButton.SetValue(VisualElement.StyleProperty, FindStaticResource("ConnectBtn"));
        saveButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        saveButton.SetBinding(Button.CommandProperty, new Binding("CommandEnregistrer"));
        saveBorder.Content = saveButton;
        saveGrid.Children.Add(saveBorder);

        var busyIndicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy"));
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy"));
        saveGrid.Children.Add(busyIndicator);
        formStack.Children.Add(saveGrid);

        rootGrid.Children.Add(formStack);

        var bottomBox = new BoxView();
        bottomBox.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("BgColor3"));
        Grid.SetRow(bottomBox, 3);
        rootGrid.Children.Add(bottomBox);

        Content = new ScrollView { Content = rootGrid };
    }

    /// <summary>
    /// Called once for each of the Salle and SallePartie stacks, so each gets its own picker. Both
    /// pickers bind to the same SelectedProprio properties, so one choice appears in both views.
    /// </summary>
    private VerticalStackLayout CreateProprietaireStack()
    {
        var proprietaireStack = new VerticalStackLayout { Spacing = 15 };
        proprietaireStack.Children.Add(new Label { Text = "Propriétaire :" });
        var proprietaireBorder = new Border { StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        var proprietairePicker = new Picker { Title = "Son propriétaire" };
        proprietairePicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        proprietairePicker.SetBinding(Picker.ItemsSourceProperty, new Binding("Proprietaires"));
        proprietairePicker.SetBinding(Picker.SelectedIndexProperty, new Binding("SelectedProprioIndex", BindingMode.TwoWay));
        proprietairePicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedProprio", BindingMode.OneWayToSource));
        proprietaireBorder.Content = proprietairePicker;
        proprietaireStack.Children.Add(proprietaireBorder);
        return proprietaireStack;
    }

    /// <summary>
    /// path is "Contenance" or "Contenance2", which keeps the two capacity fields bound to separate
    /// view-model properties.
    /// </summary>
    private static Border CreateContenanceBorder(string path)
    {
        var contenanceBorder = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            HorizontalOptions = LayoutOptions.Start
        };
        var contenanceEntry = new Entry
        {
            Placeholder = "Contenance",
            Keyboard = Keyboard.Numeric
        };
        contenanceEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsNotBusy"));
        contenanceEntry.SetBinding(Entry.TextProperty, new Binding(path));
        contenanceBorder.Content = contenanceEntry;
        return contenanceBorder;
    }

    /// <summary>
    /// Searches the page's resources first, then the application's, and returns null if neither has
    /// the key.
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
