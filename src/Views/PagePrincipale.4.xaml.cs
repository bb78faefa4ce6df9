using System.Collections.Specialized;
using System.Xml.Linq;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using GeoCampus.Models;
using GeoCampus.Services;
using GeoCampus.ViewModels;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Styles.Thematics;
using Mapsui.Tiling.Layers;
using Mapsui.Widgets.ButtonWidget;
using Mapsui.Widgets.InfoWidgets;
using Microsoft.Maui.Devices.Sensors;
using Color = Microsoft.Maui.Graphics.Color;
using Point = NetTopologySuite.Geometries.Point;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace GeoCampus.Views;

public partial class PagePrincipale : ContentPage
{
  // Initialisation de toutes les variables nécessaires

  private int etageBatiment;
  private int nbEtages;

  private PointFeature? draggingPoint;
  private double resolutionMap;

  private Mutex mut = new();
  
  // Pour le panel du bâtiment qui permet de sélectionner une salle
  // C'est toutes les salles du bâtiment actuel, en lite (nom + id + identifiant_bat)
  private SalleLite[] sallesFromCurrentBat;
    // Accès rapide par ID
    private Dictionary<int, SalleLite> sallesByDbId;

  // Pour le panel du point d'intérêt
  bool readyToChange = false;

  BatimentViewModel? batSelectionne = default;

  PointFeature? userPoint = default;
  PointFeature centerPoint = default;

  private PathFeature currentPath = default;
  private MemoryLayer? layerBat;
  private MemoryLayer? nombreEtageLayer;
  private PointFeature? wayStartPoint;
  private MemoryLayer? wayStartLayer;
  private PointFeature? wayEndPoint;
  private MemoryLayer? wayEndLayer;

  public PagePrincipale()
  {
    InitializeComponent();
    AppData appData = AppData.GetInstance("My");

    var request = new GeolocationListeningRequest(GeolocationAccuracy.Default)
    {
      MinimumTime = TimeSpan.FromMilliseconds(200)
    };
    // This call is not awaited, so the constructor goes on before listening has started; positions
    // come at most every 200 ms.
    Geolocation.Default.StartListeningForegroundAsync(request);
    SetApercuRang();

    Map.UnSelectFeature();
    Map.Map.Decorations.Add(new ModificationSalleLayer());
    BindingContext = appData;
    centerPoint = new(Map.Map.Navigator.Viewport.CenterOfRotation.ToPoint());
    Map.Map.Layers.Add(GetCorrectOsmLayer(appData.CurrTheme));
    LoadAll();
    // Pour le thème
    foreach (var k in Resources.Keys)
    {
      // Refreshing every dynamic resource applies the current theme to elements already built.
      Resources.UpdateDynamicResources(k);
    }

    // Souscription au navigateur (Zoom/Pan) et aux collections
    Map.Map.Navigator.ViewportChanged += Viewport_changed;
    Map.Map.Info += (s, e) =>
    {
      if (e.NumTaps == 1)
      {
        // Only single taps are passed on, and through the mutex, so tap handling does not run
        // concurrently.
        mut.ExecuteWithLock(IntersectedWay, e);
      }
    };
    appData.AllEtageChanged += etageChang;
    appData.AllBatChanged += batChang;
    appData.AllPoiChanged += reDessinerPoi;
    appData.PropertyChanged += NombreRemarques_PropertyChanged;
    MainMap.SizeChanged += (ss, ee) =>
    {  
      // The map layout depends on the control size, so it is recomputed on each resize.
      SetupMap();
    };
  }

  // Modèle d'affichage d'une salle dans la liste du panel du bâtiment
  private static DataTemplate CreerTemplateSalle()
  {
    // The factory runs once per displayed room, so each row gets its own controls.
    return new DataTemplate(() =>
    {
      var image = new Microsoft.Maui.Controls.Image
      {
        Source = ImageSource.FromFile("photosallelist.jpg"),
        Aspect = Microsoft.Maui.Aspect.AspectFill,
        WidthRequest = 110
      };

      var nom = new Label
      {
        HorizontalTextAlignment = TextAlignment.Center,
        VerticalOptions = LayoutOptions.Center
      };
      nom.SetBinding(Label.TextProperty, nameof(SalleLite.Nom));

      var cadre = new Border
      {
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 0, 30) },
        Margin = new Thickness(10),
        StrokeThickness = 2,
        Content = new HorizontalStackLayout
        {
          Spacing = 20,
          Children = { image, nom }
        }
      };
      // Dynamic resources let these colours follow later theme changes.
      cadre.SetDynamicResource(Border.StrokeProperty, "BgColor3");
      cadre.SetDynamicResource(VisualElement.BackgroundColorProperty, "BgColor2");
      Grid.SetColumn(cadre, 0);

      var grille = new Grid { HeightRequest = 100 };
      grille.Children.Add(cadre);
      return grille;
    });
  }

  private async Task AfficherDetailPleinEcran(SalleLite salleSimple)
  {
    // On récupère la salle complète depuis Supabase via son ID avec redondance
    // pour ne pas utiliser ni existingSalle ni salleComplete dans le async
    var existingSalle = Services.Salle.ObtenirSalleParId(salleSimple.Id);
    // Supabase is queried only when the room is not already held locally.
    var salleComplete = existingSalle ?? await Services.Salle.RecupererUneSalleAsync(salleSimple.Id);


    if (salleComplete != null)
    {
      // The local instance, when present, is the one shown, so the panel watches the same object
      // the rest of the app updates.
      Salle toWatch = existingSalle ?? salleComplete;
      // On affiche l'overlay locale (MAUI)
      uiCorps.IsVisible = true;

      // On passe les données au Control XAML
      uiDetailSalle.SetDetailSalle(toWatch);
    }
  }

  private void bindingContext_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    AppData appData = BindingContext as AppData;
    if (!appData.IsModoPoi && CenterView.IsVisible) // En leaflet
      CenterView.IsVisible = false;
  }

  private void NombreRemarques_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    // Only a change of the remark count matters here; other AppData properties are ignored.
    if (e.PropertyName is not nameof(AppData.NbRemarque))
      return;

    AppData appData = BindingContext as AppData;

    // Every ButtonWidget is removed in both branches, so at most one remarks button exists,
    // rebuilt with the current count and viewport.
    if (!appData.DoitMontrerBtnPlusRemarque)
      Map.Widgets.RemoveAll(wdg => wdg is ButtonWidget);
    else
    {
      Map.Widgets.RemoveAll(wdg => wdg is ButtonWidget);
      Map.Widgets.Add(Widgets.ButtonWidget.CreerWidget(Map.Map.Navigator.Viewport, appData.NbRemarque));
    }
  }

  private void batChang(object? sender, NotifyCollectionChangedEventArgs e)
  {
    if (layerBat != null)
      layerBat.Features = BatimentViewModel.GetAppData().GetFigureListParam();

    if (BatimentViewModel != null)
      Map.Map.Layers.Remove(BatimentViewModel.BatLayer);

    layerBat?.DataHasChanged();
    // Colour flags are set before the layer is added back, so its first redraw uses them.
    DefiniCouleur();

    if (layerBat != null)
      Map.Map.Layers.Add(layerBat);
    SetupMap();
  }

  private void DefiniCouleur()
  {
    if (BatimentViewModel?.BatimentListe != null)
    {
      int i = 0;
      // Where is lazy, so the ToArray call is what makes the lambda run over every building and
      // set the flags; its result is discarded and the i == 0 test has no effect on that.
      BatimentViewModel.BatimentListe.Where(bat =>
      {
        bool firstConditionResult = i == 0;

        foreach (var fig in bat.Figures)
        {
          if (fig == null) { continue; }

          // A building gets PerfectFloors 3 when every floor it declares is recorded, or for any
          // building when the user is admin; otherwise it gets 0.
          if ((bat.Etages.Count == bat.NombreEtages) || BatimentViewModel.UserIsAdmin)
          {
            fig.Data["PerfectFloors"] = 3;
          }
          else
          {
            fig.Data["PerfectFloors"] = 0;
          }
        }


        i++;
        return firstConditionResult;
      }).ToArray();
    }
  }

  private void etageChang(object? sender, NotifyCollectionChangedEventArgs e)
  {
    nombreEtageLayer?.DataHasChanged();
  }

  private void reDessinerPoi(object? sender, EventArgs e)
  {
    RedessinerPOI();
  }

  protected override void OnAppearing()
  {
    base.OnAppearing();

    // Load precomputed salle/door points from POI into memory
    try
    {
      // OnAppearing runs each time the page is shown, so the hidden-marker layers and their
      // location caches from an earlier appearance are cleared before new layers are added,
      // otherwise they would stack up.
      Map.Map.Layers.Remove(Map.Map.Layers.FirstOrDefault(lyr => lyr.Name == "HiddenMarkersLayer1"));
      Map.Map.Layers.Remove(Map.Map.Layers.FirstOrDefault(lyr => lyr.Name == "HiddenMarkersLayerWMS"));

      // Clear existing data to be free of previous program execution
      HiddenSalleLocations.Clear();
      HiddenObjectLocationsWMS.Clear();
      HiddenPoiLocations.Clear();
      HiddenObjectLocations.Clear();
    }
    catch (Exception ex)
    {
      Console.WriteLine($"Error removing hidden marker layers: {ex.Message}");
    }

    if (DataMigration.LoadBuildingFromJSON("Geojson/32.geojson") is { } page)
    {
      var featureLayer = DataMigration.CreateFeaturesLayer(page.Item2);
      var featurelayerWMS = DataMigration.CreateFeaturesLayer(page.Item2, true);

      Map.Map.Layers.Add(featureLayer);
      Map.Map.Layers.Add(featurelayerWMS);
    }
    else
    {
      Console.WriteLine("Failed to load building from JSON.");
    }
  }

  
  void SetApercuRang()
  {
    if (Application.Current?.RequestedTheme == AppTheme.Dark)
    {
      Rang1Stroke.SetAppThemeColor(Border.StrokeProperty, (Color)Application.Current.Resources["DarkRang1Stroke"]);
      Rang2Stroke.SetAppThemeColor(Border.StrokeProperty, (Color)Application.Current.Resources["DarkRang2Stroke"]);
      Rang1aRang2Stroke.SetAppThemeColor(Border.StrokeProperty, (Color)Application.Current.Resources["DarkRang1Stroke"],
        (Color)Application.Current.Resources["DarkRang2Stroke"]);
      Rang3Stroke.SetAppThemeColor(Border.StrokeProperty, (Color)Application.Current.Resources["DarkRang3Stroke"]);
    }
    else
    {
      Rang1Stroke.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("2E7D32"));
      Rang2Stroke.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("f57c00"));
      // With two colours, the first applies in light theme and the second in dark theme.
      Rang1aRang2Stroke.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("2E7D32"), Color.FromArgb("f57c00"));
      Rang3Stroke.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("c62828"));
    }
  }
}
