// Stand-in for Mapsui.UI.Maui.MapControl: no drawing; gives the Map a viewport, runs its animations and turns taps into SingleTap / Map.Info.
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Rendering;
using Mapsui.Styles;
using Mapsui.UI;
using Map = Mapsui.Map;
using TappedEventArgs = Mapsui.UI.TappedEventArgs;

namespace Mapsui.UI.Maui;

/// <summary>
/// Contrôle carte sans moteur de rendu. Quand une <see cref="Map"/> lui est donnée, son Navigator
/// reçoit une fenêtre de la taille d'un téléphone (<see cref="ViewportWidth"/> x
/// <see cref="ViewportHeight"/>) ; les animations du Navigator (CenterOn(x, y, 500), ZoomIn(500)…)
/// avancent grâce à un minuteur du dispatcher qui ne tourne que pendant une animation. Un appui
/// (<see cref="Tap(MPoint)"/>) lève <see cref="SingleTap"/>, puis Map.Tapped, puis Map.Info avec de quoi obtenir le MapInfo de ce qui se trouve à cet endroit.
/// </summary>
public class MapControl : View
{
    /// <summary>Largeur de la fenêtre de carte, en unités indépendantes de l'appareil.</summary>
    public const double ViewportWidth = 400;

    /// <summary>Hauteur de la fenêtre de carte, en unités indépendantes de l'appareil.</summary>
    public const double ViewportHeight = 700;

    /// <summary>Taille (px) prise pour un symbole dont la taille n'est pas connue sans le dessiner.</summary>
    const double DefaultSymbolSize = 32;

    /// <summary>Tolérance (px) autour des lignes et surfaces.</summary>
    const double LineTolerance = 8;

    static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(16);

    public static readonly BindableProperty MapProperty = BindableProperty.Create(nameof(Map),
        typeof(Map), typeof(MapControl), default(Map), defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: OnMapPropertyChanged);

    IDispatcherTimer animationTimer;
    Map waitingForLayers;

    /// <summary>La carte affichée.</summary>
    public Map Map
    {
        get => (Map)GetValue(MapProperty);
        set => SetValue(MapProperty, value);
    }

    /// <summary>Appui simple sur la carte (avant Map.Info ; Handled = true l'arrête là).</summary>
    public event EventHandler<TappedEventArgs> SingleTap;

    /// <summary>Appui à une position du monde (coordonnées de la carte).</summary>
    public void Tap(MPoint worldPosition)
    {
        ArgumentNullException.ThrowIfNull(worldPosition);
        var map = Map ?? throw new InvalidOperationException("MapControl: no Map to tap on.");
        EnsureViewport(map);
        Tap(map.Navigator.Viewport.WorldToScreen(worldPosition));
    }

    /// <summary>Appui à une position de l'écran (unités indépendantes de l'appareil, origine en haut à gauche).</summary>
    public void Tap(ScreenPosition screenPosition)
    {
        var map = Map ?? throw new InvalidOperationException("MapControl: no Map to tap on.");
        EnsureViewport(map);
        var worldPosition = map.Navigator.Viewport.ScreenToWorld(screenPosition);

        var tapped = new TappedEventArgs(new MPoint(screenPosition.X, screenPosition.Y), 1);
        SingleTap?.Invoke(this, tapped);
        if (tapped.Handled)
        {
            return;
        }

        var mapEventArgs = new MapEventArgs(screenPosition, worldPosition, GestureType.SingleTap, map, GetMapInfo, GetRemoteMapInfoAsync);
        map.OnTapped(mapEventArgs);
        if (mapEventArgs.Handled)
        {
            return;
        }

        var mapInfoEventArgs = new MapInfoEventArgs(screenPosition, worldPosition, GestureType.SingleTap, map, GetMapInfo, GetRemoteMapInfoAsync);
        map.OnMapInfo(mapInfoEventArgs); // Map.Info
    }

    /// <summary>
    /// Ce qui se trouve à <paramref name="screenPosition"/> dans <paramref name="layers"/> (du dessus
    /// vers le dessous, le point le plus proche d'abord dans une couche) : un point est touché là où
    /// son symbole est dessiné, une ligne ou une surface dans son emprise élargie de quelques pixels.
    /// </summary>
    public MapInfo GetMapInfo(ScreenPosition screenPosition, IEnumerable<ILayer> layers)
    {
        var map = Map ?? throw new InvalidOperationException("MapControl: no Map.");
        var viewport = map.Navigator.Viewport;
        var worldPosition = viewport.ScreenToWorld(screenPosition);
        var resolution = viewport.Resolution;
        var records = new List<MapInfoRecord>();
        if (layers is null || resolution <= 0)
        {
            return new MapInfo(screenPosition, worldPosition, resolution, records);
        }

        // Les couches sont données du dessous vers le dessus, comme Map.Layers.
        foreach (var layer in layers.Reverse())
        {
            if (layer is null || !layer.Enabled || resolution < layer.MinVisible || resolution > layer.MaxVisible)
            {
                continue;
            }

            var searchBox = new MRect(worldPosition.X, worldPosition.Y, worldPosition.X, worldPosition.Y)
                .Grow(MaxSearchRadius(layer) * resolution);
            var hits = new List<(double Distance, MapInfoRecord Record)>();
            foreach (var feature in layer.GetFeatures(searchBox, resolution))
            {
                var styles = VisibleStyles(feature, layer, resolution);
                if (styles.Count == 0)
                {
                    continue; // rien de dessiné, rien à toucher
                }

                if (TryHit(feature, styles, viewport, screenPosition, worldPosition, resolution, out var distance))
                {
                    var style = styles.FirstOrDefault(s => s is IPointStyle) ?? styles[0];
                    hits.Add((distance, new MapInfoRecord(feature, style, layer)));
                }
            }

            records.AddRange(hits.OrderBy(h => h.Distance).Select(h => h.Record));
        }

        return new MapInfo(screenPosition, worldPosition, resolution, records);
    }

    Task<MapInfo> GetRemoteMapInfoAsync(ScreenPosition screenPosition, Viewport viewport, IEnumerable<ILayer> layers) =>
        RemoteMapInfoFetcher.GetRemoteMapInfoAsync(screenPosition, viewport, layers);

    static List<IStyle> VisibleStyles(IFeature feature, ILayer layer, double resolution)
    {
        var result = new List<IStyle>();
        void Add(IStyle style)
        {
            switch (style)
            {
                case null:
                    return;
                case StyleCollection collection:
                    if (IsStyleVisible(collection, resolution))
                    {
                        foreach (var inner in collection.Styles)
                        {
                            Add(inner);
                        }
                    }

                    return;
                case Mapsui.Styles.Thematics.IThemeStyle theme:
                    Add(theme.GetStyle(feature, new Viewport(0, 0, resolution, 0, ViewportWidth, ViewportHeight)));
                    return;
                default:
                    if (IsStyleVisible(style, resolution))
                    {
                        result.Add(style);
                    }

                    return;
            }
        }

        Add(layer.Style);
        if (feature.Styles is not null)
        {
            foreach (var style in feature.Styles)
            {
                Add(style);
            }
        }

        return result;
    }

    static bool IsStyleVisible(IStyle style, double resolution) =>
        style.Enabled && style.Opacity > 0 && resolution >= style.MinVisible && resolution <= style.MaxVisible;

    /// <summary>
    /// Un des <paramref name="styles"/> dessinés au point <paramref name="anchor"/> touche-t-il
    /// <paramref name="tap"/> ? Comme chez Mapsui, le décalage d'un symbole est mis à l'échelle avec
    /// lui (SymbolScale) et le déplace (vers le haut pour un Y positif) ; le symbole, une épingle,
    /// descend jusqu'à sa pointe sur le point. Un libellé se touche à quelques pixels du point.
    /// </summary>
    static bool HitsPoint(IEnumerable<IStyle> styles, ScreenPosition anchor, ScreenPosition tap)
    {
        foreach (var style in styles)
        {
            var size = style is SymbolStyle ? Math.Max(SymbolStyle.DefaultWidth, SymbolStyle.DefaultHeight) : DefaultSymbolSize;
            var radius = style is IPointStyle point ? size * point.SymbolScale / 2 : LineTolerance;

            var centre = anchor;
            if (style is IPointStyle pointStyle)
            {
                var x = (pointStyle.Offset?.X ?? 0) + (pointStyle.RelativeOffset?.X ?? 0) * size;
                var y = (pointStyle.Offset?.Y ?? 0) + (pointStyle.RelativeOffset?.Y ?? 0) * size;
                centre = new ScreenPosition(anchor.X + x * pointStyle.SymbolScale, anchor.Y - y * pointStyle.SymbolScale);
            }

            if (SegmentDistance(tap, anchor, centre) <= Math.Max(radius, LineTolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Distance (px) de <paramref name="p"/> au segment [<paramref name="a"/>, <paramref name="b"/>].</summary>
    static double SegmentDistance(ScreenPosition p, ScreenPosition a, ScreenPosition b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, length2 = dx * dx + dy * dy;
        var t = length2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2, 0, 1);
        return p.Distance(new ScreenPosition(a.X + t * dx, a.Y + t * dy));
    }

    static double MaxSearchRadius(ILayer layer)
    {
        // Rayon de recherche assez large pour tout symbole raisonnable ; le test exact suit par entité.
        return Math.Max(DefaultSymbolSize * 4, layer.Style is IPointStyle p ? DefaultSymbolSize * p.SymbolScale * 2 : 0);
    }

    static bool TryHit(IFeature feature, List<IStyle> styles, Viewport viewport, ScreenPosition screenPosition,
        MPoint worldPosition, double resolution, out double distance)
    {
        if (feature is PointFeature point)
        {
            var screen = viewport.WorldToScreen(point.Point);
            distance = screen.Distance(screenPosition);
            return HitsPoint(styles, screen, screenPosition);
        }

        var extent = feature.Extent;
        if (extent is null)
        {
            distance = double.MaxValue;
            return false;
        }

        var tolerance = LineTolerance * resolution;
        if (extent.Width == 0 && extent.Height == 0)
        {
            // Une géométrie réduite à un point se touche comme un point.
            var screen = viewport.WorldToScreen(extent.Centroid);
            distance = screen.Distance(screenPosition);
            return HitsPoint(styles, screen, screenPosition);
        }

        if (!extent.Grow(tolerance).Contains(worldPosition))
        {
            distance = double.MaxValue;
            return false;
        }

        distance = viewport.WorldToScreen(extent.Centroid).Distance(screenPosition);
        return true;
    }

    static void OnMapPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (MapControl)bindable;
        if (oldValue is Map oldMap)
        {
            control.Detach(oldMap);
        }

        if (newValue is Map newMap)
        {
            control.Attach(newMap);
        }
    }

    void Attach(Map map)
    {
        map.Navigator.ViewportChanged += OnViewportChanged;

        // Comme sur l'appareil, la fenêtre prend sa taille une fois la carte prête à afficher quelque
        // chose : le Navigator exécute alors les appels reportés (CenterOn…) avec les bornes des couches.
        if (map.Layers.Count > 0)
        {
            SetViewportSize(map);
        }
        else
        {
            waitingForLayers = map;
            map.Layers.Changed += OnLayersChanged;
        }
    }

    void Detach(Map map)
    {
        map.Navigator.ViewportChanged -= OnViewportChanged;
        if (ReferenceEquals(waitingForLayers, map))
        {
            map.Layers.Changed -= OnLayersChanged;
            waitingForLayers = null;
        }

        StopAnimationTimer();
    }

    void OnLayersChanged(object sender, LayerCollectionChangedEventArgs args)
    {
        var map = waitingForLayers;
        if (map is null || map.Layers.Count == 0)
        {
            return;
        }

        map.Layers.Changed -= OnLayersChanged;
        waitingForLayers = null;
        if (ReferenceEquals(map, Map))
        {
            SetViewportSize(map);
        }
    }

    void EnsureViewport(Map map)
    {
        if (!map.Navigator.Viewport.HasSize())
        {
            if (ReferenceEquals(waitingForLayers, map))
            {
                map.Layers.Changed -= OnLayersChanged;
                waitingForLayers = null;
            }

            SetViewportSize(map);
        }
    }

    static void SetViewportSize(Map map)
    {
        var hadSize = map.Navigator.Viewport.HasSize();
        map.Navigator.SetSize(ViewportWidth, ViewportHeight);
        if (!hadSize && map.Navigator.Viewport.HasSize())
        {
            map.OnViewportSizeInitialized();
        }

        map.Refresh();
    }

    void OnViewportChanged(object sender, ViewportChangedEventArgs e)
    {
        // Chaque changement de la fenêtre (dont le début d'une animation) relance le minuteur ;
        // il s'arrête de lui-même dès qu'aucune animation n'avance plus.
        if (animationTimer is not null)
        {
            return;
        }

        var dispatcher = Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (dispatcher.IsDispatchRequired)
        {
            dispatcher.Dispatch(() => StartAnimationTimer(dispatcher));
        }
        else
        {
            StartAnimationTimer(dispatcher);
        }
    }

    void StartAnimationTimer(IDispatcher dispatcher)
    {
        if (animationTimer is not null || Map is null)
        {
            return;
        }

        var timer = dispatcher.CreateTimer();
        timer.Interval = FrameInterval;
        timer.IsRepeating = true;
        timer.Tick += OnAnimationFrame;
        animationTimer = timer;
        timer.Start();
    }

    void OnAnimationFrame(object sender, EventArgs e)
    {
        var map = Map;
        if (map is null)
        {
            StopAnimationTimer();
            return;
        }

        var running = map.Navigator.UpdateAnimations();
        running |= map.UpdateAnimations();
        if (!running)
        {
            StopAnimationTimer();
        }
    }

    void StopAnimationTimer()
    {
        var timer = animationTimer;
        if (timer is null)
        {
            return;
        }

        animationTimer = null;
        timer.Tick -= OnAnimationFrame;
        timer.Stop();
    }
}
