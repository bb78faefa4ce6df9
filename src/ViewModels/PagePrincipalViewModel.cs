/*
 * Drives the main map screen: it loads an offline tile map, places a pin for every room, surface
 * and infrastructure read from the local database, and lets the user search them, tap a pin or
 * result to see details, and start guided navigation. Navigation requests a route between the
 * device position and the chosen structure and draws it as a line layer. On each position update
 * from the geolocator, it trims the line from the nearest vertex, aims an arrow using the compass
 * heading, and stops within 25 metres of the target. Shared fields (selectedStructNavigation, to,
 * coordinates, lineLayer, myLoc, direction, Once) carry state between these steps. Details must
 * therefore be shown before ShowPath, and ShowPath must fill coordinates before position updates
 * can redraw the route.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reflection;
using GeoCampus.DBs;
using GeoCampus.Handlers;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.Widgets;
using Mapsui.Widgets.ScaleBar;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Stream = System.IO.Stream;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetTopologySuite.Geometries;
using NetTopologySuite.LinearReferencing;
using System.Windows.Input;
using GeoCampus.Models;
using BruTile.MbTiles;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Location = Microsoft.Maui.Devices.Sensors.Location;
using Microsoft.Maui.Networking;
using System.Numerics;
using System.Linq;
using Supabase;
using NetTopologySuite.Operation.Buffer;
using System.Net.NetworkInformation;
using CommunityToolkit.Maui.Views;
using GeoCampus.Views;
using System.Threading.Tasks;
using Ping = System.Net.NetworkInformation.Ping;
using Microsoft.IdentityModel.Tokens;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using GeoCampus.Services;
using SQLite;
using Map = Mapsui.Map;
using Position = Plugin.Geolocator.Abstractions.Position;

namespace GeoCampus.ViewModels;

public partial class PagePrincipalViewModel : BaseViewModel
{

    /// <summary>
    /// Bound by the view; the constructor wires each command to one private method through
    /// RelayCommand, so those methods are what each button or gesture ends up running.
    /// </summary>
    public ICommand UpdateDbCommand { get; private set; }
    public ICommand StopNavigation { get; private set; }
    public ICommand CommandLoadMap { get; private set; }
    public ICommand CommandSearch { get; private set; }
    public ICommand CommandMyPosition { get; private set; }
    public ICommand ZoomPlusCommand { get; private set; }
    public ICommand ZoomMinusCommand { get; private set; }
    public ICommand CommandHideList { get; private set; }
    public ICommand CommandLaunchGeoSystem { get; private set; }
    public ICommand CommandUpdateScale { get; private set; }
    public ICommand CommandMoveToStructAndShowDetails { get; private set; }

    /// <summary>
    /// Helper used for the GPS check, the settings prompt and the route request; one instance lives
    /// as long as the view model.
    /// </summary>
    GeoCampus.Services.GeoSystem geo;
    /// <summary>
    /// Passed to every GeoCampusLocalDB and SupaDataBase created in this class; each method builds
    /// its own short-lived wrapper around it.
    /// </summary>
    private Client SupaClient { get; set; }

    /// <summary>
    /// The CommunityToolkit source generator turns each [ObservableProperty] field into a public
    /// property with change notification. Code here writes the generated property (for example
    /// NomField) so the view updates, while the constructor sets the fields directly, which raises
    /// nothing.
    /// </summary>
    [ObservableProperty]
    private ImageSource pathToImageDetail;
    [ObservableProperty]
    private string nomField;
    [ObservableProperty]
    private string descripField;
    [ObservableProperty]
    private string dateCreationString;
    [ObservableProperty]
    private string nomDirigeant;
    [ObservableProperty]
    private string contenance;
    [ObservableProperty]
    private string contenance2;
    [ObservableProperty]
    private string selectedType;
    [ObservableProperty]
    private string selectedProprio;
    [ObservableProperty]
    private string selectedTypeSalle;
    [ObservableProperty]
    private string selectedSurface;
    [ObservableProperty]
    private int selectedTypeIndex;
    /// <summary>
    /// Set by MoveAndShowDetail to the kind of structure shown: 0 infrastructure, 1 room whose Tag
    /// is "n/a", 2 tagged room, 3 surface.
    /// </summary>
    [ObservableProperty]
    private int selectedTypeIndex2;
    [ObservableProperty]
    private int selectedProprioIndex;

    [ObservableProperty]
    private bool isUpdating;

    [ObservableProperty]
    private bool showList;

    [ObservableProperty]
    private string textTest;

    /// <summary>
    /// Replaced by a new Map in InitMap; the one built in the constructor only serves until then.
    /// </summary>
    [ObservableProperty]
    private Map displayedMap;
    private MemoryLayer pointsLayer;
    /// <summary>
    /// Route layer, null when no route is drawn. UpdateRouteWhileMoving replaces it on each
    /// position update, and StopNavigationMode removes, disposes and clears it.
    /// </summary>
    private MemoryLayer lineLayer;

    /// <summary>
    /// The route is drawn as two features sharing one geometry: this 12-wide dark red pen first,
    /// then the 8-wide violet pen from lineStyles on top. That leaves a border of 2 on each side,
    /// since (12 − 8) / 2 = 2.
    /// </summary>
    private ICollection<IStyle> outlineStyles;
    private ICollection<IStyle> lineStyles;

    /// <summary>
    /// Layer holding the single user-position marker; UpdateUserLocationOnMap creates it on the
    /// first accepted position and reuses it afterwards.
    /// </summary>
    private MemoryLayer myLoc;

    [ObservableProperty]
    private bool isSearching;
    /// <summary>
    /// Selected items are tested against SurfaceLite, SalleLite and InfrastructureLite, hence the
    /// object element type.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<object> structures;
    [ObservableProperty]
    private int numberOfSearchResults;
    [ObservableProperty]
    private string query;

    /// <summary>
    /// Bound to the chosen search result; MoveAndShowDetail reads it and sets it back to null when
    /// done.
    /// </summary>
    [ObservableProperty]
    private object selectedStructInSearch;
    /// <summary>
    /// Target of navigation. MoveAndShowDetail and DisplayedMap_Info copy the selection here, and
    /// CalculateRoute reads it.
    /// </summary>
    private object selectedStructNavigation;

    /// <summary>
    /// Centre used when showing details. It is set from the structure's stored position, in the
    /// same map coordinates the pins use.
    /// </summary>
    private double lat, lon;
    /// <summary>
    /// CalculateRoute sets from to the device position in longitude/latitude degrees and converts
    /// to into degrees as well. Current_PositionChanged and UpdateRouteWhileMoving read to in that
    /// form.
    /// </summary>
    private MPoint from;
    private MPoint to;
    /// <summary>
    /// Detail popup opened by MoveAndShowDetail; ShowPath closes it before drawing a route, so it
    /// must exist by then.
    /// </summary>
    private GeoCampus.Views.DetailStructureInListLite Detail;

    [ObservableProperty]
    private bool isShowingLocation;
    /// <summary>
    /// True until the first accepted position after tracking starts. That update centres the map
    /// and, when navigating, starts the compass, then clears the flag. Every path that stops
    /// tracking sets it back to true.
    /// </summary>
    private bool Once;

    [ObservableProperty]
    private bool isNavigating;

    /// <summary>
    /// Arrow angle in degrees from 0 up to 360, relative to the phone's heading; bound by the view.
    /// </summary>
    [ObservableProperty]
    private double arrowHead;

    /// <summary>
    /// Latest magnetic heading from the compass, in degrees.
    /// </summary>
    private double direction;
    /// <summary>
    /// Scratch value overwritten by both distance computations; only the latest value is read.
    /// </summary>
    private double distance;
    /// <summary>
    /// Nearest route vertex and user position, both in longitude/latitude degrees, as UpdateArrow
    /// expects.
    /// </summary>
    private MPoint nextDest;
    private MPoint us;
    /// <summary>
    /// Full list of route vertices in map (spherical mercator) coordinates from the last successful
    /// CalculateRoute. UpdateRouteWhileMoving copies a tail of it and never changes the list.
    /// </summary>
    private List<Coordinate> coordinates;

    /// <summary>
    /// Only prepares state and commands; the map itself is built later by InitMap through
    /// CommandLoadMap.
    /// </summary>
    public PagePrincipalViewModel(Client client)
    {
        geo = new GeoCampus.Services.GeoSystem();

        nomField = String.Empty;
        descripField = String.Empty;
        dateCreationString = String.Empty;
        nomDirigeant = String.Empty;
        contenance = String.Empty;
        contenance2 = String.Empty;
        selectedType = String.Empty;
        selectedProprio = String.Empty;
        selectedTypeSalle = String.Empty;
        selectedSurface = String.Empty;
        // -1 is the index for no selection.
        selectedTypeIndex = -1;
        textTest = String.Empty;

        // Placeholder map so bindings have a value before InitMap replaces it.
        displayedMap = new Map();
        // Style is null so that each point's own symbol and label styles decide how it looks.
        // Taps on the map are looked up in this layer (DisplayedMap_Info).
        pointsLayer = new MemoryLayer
        {
            Name = "Points",
            Style = null,
            Features = new List<IFeature>()
        };

        outlineStyles = new List<IStyle>
        {
            new VectorStyle
            {
                Line = new Pen { Color = Mapsui.Styles.Color.DarkRed, PenStrokeCap = PenStrokeCap.Round, StrokeJoin = StrokeJoin.Round, Width = 12 }
            }
        };

        lineStyles = new List<IStyle>()
        {
            new VectorStyle() { Line = new Pen { Color = Mapsui.Styles.Color.BlueViolet, PenStrokeCap = PenStrokeCap.Round, StrokeJoin = StrokeJoin.Round, Width = 8 } }
        };

        query = String.Empty;
        // The starting values equal the centre InitMap uses, x 1508009.2 and y 828004.2 in map
        // coordinates, because CenterOn(lon, lat) reads them in that order.
        lat = 828004.2; lon = 1508009.2;
        Once = true;

        coordinates = new List<Coordinate>();

        SupaClient = client;

        UpdateDbCommand = new RelayCommand(UpdateDB);
        CommandLoadMap = new RelayCommand(InitMap);
        CommandMoveToStructAndShowDetails = new RelayCommand(MoveAndShowDetail);
        CommandSearch = new RelayCommand(Search);
        ZoomPlusCommand = new RelayCommand(ZoomP);
        ZoomMinusCommand = new RelayCommand(ZoomM);
        CommandHideList = new RelayCommand(HideList);
        CommandLaunchGeoSystem = new RelayCommand(ShowPath);
        CommandMyPosition = new RelayCommand(GetPositionInfos);
        StopNavigation = new RelayCommand(StopNavigationMode);
    }


    /// <summary>
    /// Only full Internet access counts; constrained or local-only access returns false.
    /// </summary>
    public bool CheckInternet()
    {
        return Connectivity.NetworkAccess == NetworkAccess.Internet;
    }

    /// <summary>
    /// Starts navigation to selectedStructNavigation. It refuses while already navigating and needs
    /// Internet for the route request. It then closes the detail popup and draws what
    /// CalculateRoute returns.
    /// </summary>
    private async void ShowPath()
    {
        if(IsNavigating)
        {
            await Shell.Current.DisplayAlert("Navigation en cours", "Cette version ne permet pas un changement de trajet lors d'une navigation.", "OK");
        }
        else
        {
            if(CheckInternet())
            {
                // Detail is only set by MoveAndShowDetail, so a structure must have been shown
                // before this runs.
                await Detail.CloseAsync();
                // The flag is raised before the route is computed. CalculateRoute clears it on
                // failure, and UpdateRoute draws only if it is still set.
                IsNavigating = true;
                IsBusy = true;
                UpdateRoute(await CalculateRoute());
                IsBusy = false;
            }
            else
            {
                await Shell.Current.DisplayAlert("Rappel", "Cette fonctionnalité nécessite un accès à internet, veuillez vérifier votre point d'accès (Wifi ou Données mobile ?).", "OK");
            }
        }
    }

    /// <summary>
    /// Returns the route in map coordinates. It returns an empty LineString when GPS is off, no
    /// target is selected or no path comes back. On the way it sets from and to, stores the
    /// vertices in coordinates and, on success, turns on position tracking.
    /// </summary>
    private async Task<NetTopologySuite.Geometries.LineString> CalculateRoute()
    {
        if(await geo.IsGPSActivated())
        {
            var localGeoCampus = new GeoCampusLocalDB(SupaClient);

            if(selectedStructNavigation != null)
            {
                // Stored positions are map coordinates, since the pins are placed with them
                // unchanged, so to starts as a map point and is converted to degrees below.
                if (selectedStructNavigation is SurfaceLite)
                {
                    var theSurface = (SurfaceLite)selectedStructNavigation;
                    var positionToReach = await localGeoCampus.GetPositionGeo(theSurface.IdPositionGeo);
                    to = new MPoint(positionToReach.Longitude, positionToReach.Latitude);
                }
                else if (selectedStructNavigation is SalleLite)
                {
                    var theSalle = (SalleLite)selectedStructNavigation;
                    var positionToReach = await localGeoCampus.GetPositionGeo(theSalle.IdPositionGeo);
                    to = new MPoint(positionToReach.Longitude, positionToReach.Latitude);
                }
                else if (selectedStructNavigation is InfrastructureLite)
                {
                    var theInfra = (InfrastructureLite)selectedStructNavigation;
                    var positionToReach = await localGeoCampus.GetPositionGeo(theInfra.IdPositionGeo);
                    to = new MPoint(positionToReach.Longitude, positionToReach.Latitude);
                }
                // The device position is in degrees; if the request returns null, from keeps its
                // previous value.
                var position = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));
                if(position != null)
                {
                    from = new MPoint(position.Longitude, position.Latitude);
                }

                // to is now in degrees, the same form as from, for the path request; it stays in
                // degrees afterwards.
                to = SphericalMercator.ToLonLat(to);
                var mapsuiPath = await geo.CalculatePath(from, to);

                if(!mapsuiPath.IsNullOrEmpty())
                {
                    var newRoute = new Coordinate[mapsuiPath.Length];
                    for (int i = 0; i < mapsuiPath.Length; i++)
                    {
                        // Path points arrive in degrees and are projected back to map coordinates
                        // so the line lies over the tiles.
                        MPoint coords = SphericalMercator.FromLonLat(mapsuiPath[i].Longitude, mapsuiPath[i].Latitude).ToMPoint();
                        newRoute[i] = new Coordinate(coords.X, coords.Y);
                    }
                    // Kept as the full route for UpdateRouteWhileMoving to trim on each position
                    // update.
                    coordinates = newRoute.ToList();

                    var tmp = new LineString(newRoute);
                    // IsNavigating is already true here. So this call only turns tracking on when
                    // it is off, and does nothing when the location is already shown.
                    GetPositionInfos();
                    return tmp;
                }
                else
                {
                    // An empty path ends navigation here. The empty LineString returned is still
                    // passed to UpdateRoute by the caller, which then draws nothing.
                    if (IsNavigating)
                        IsNavigating = false;
                    // Only the flag and compass are reset; no route layer exists yet for this
                    // request.
                    DisableNavigationMode();
                    return new LineString(Array.Empty<Coordinate>());
                }
                    
            }
            else
                return new LineString(Array.Empty<Coordinate>());
        }
        else
        {
            // After the settings prompt, navigation is reset completely, including removal of any
            // route layer.
            await geo.ProposeGPSSettingsRedirect();
            StopNavigationMode();
            return new LineString(Array.Empty<Coordinate>());
        }
    }

    /// <summary>
    /// Gives the initial great-circle bearing from user to nextDest (both longitude/latitude in
    /// degrees, 0 at north, clockwise) minus the compass heading. Example: user at (0, 0) and
    /// target at (1, 0) give y = 0 and x = sin(1°) &gt; 0, so the bearing is 90. With direction 30
    /// the result is 60; with direction 350 it is (90 − 350 + 360) % 360 = 100.
    /// </summary>
    private double UpdateArrow(MPoint user, MPoint nextDest)
    {
        var lat1 = Math.PI * (user.Y / 180.0);
        var lon1 = Math.PI * (user.X / 180.0);

        var lat2 = Math.PI * (nextDest.Y / 180.0);
        var lon2 = Math.PI * (nextDest.X / 180.0);

        var dlon = lon2 - lon1;

        var y = Math.Cos(lat1) * Math.Sin(lat2) - (Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dlon));
        var x = Math.Sin(dlon) * Math.Cos(lat2);

        // Adding 360 before the modulo maps negative Atan2 results into 0 to 360, for example −45
        // becomes 315.
        var brng = ((Math.Atan2(x, y) * 180.0 / Math.PI + 360.0) % 360.0);

        return (brng - direction + 360.0) % 360.0;
    }

    /// <summary>
    /// Redraws the remaining route from the user. It finds the route vertex closest to the user and
    /// builds a line from the user through that vertex and the rest of the route to the
    /// destination. The arrow is then aimed at that vertex. Nothing happens until a route exists,
    /// and any failure is only logged, leaving the previous drawing.
    /// </summary>
    private void UpdateRouteWhileMoving(Position userPosition)
    {
        try
        {
            if(userPosition != null)
            {
                if(userPosition.HasLatitudeLongitude)
                {
                    if(!coordinates.IsNullOrEmpty() && lineLayer != null)
                    {
                        //détermination de la coordonnée de destination pour l'affichage
                        List<double> distanceList = new List<double>();
                        // Each map-coordinate vertex is turned back into degrees because
                        // Location.CalculateDistance works on latitude and longitude; distances
                        // are in kilometres.
                        foreach(var coord in coordinates)
                        {
                            // Location takes latitude first, then longitude.
                            var userLocation = new Location(userPosition.Latitude, userPosition.Longitude);
                            MPoint mpoint = SphericalMercator.ToLonLat(new MPoint(coord.X, coord.Y));
                            var vertexLocation = new Location(mpoint.Y, mpoint.X);
                            distance = Location.CalculateDistance(userLocation, vertexLocation, DistanceUnits.Kilometers);
                            distanceList.Add(distance);
                        }

                        if(!distanceList.IsNullOrEmpty())
                        {
                            var dist = distanceList.Min();
                            // IndexOf returns the first vertex with the minimum distance, so ties
                            // go to the earlier vertex.
                            var index = distanceList.IndexOf(dist);
                            // One slot for the user, one per remaining vertex and one for the
                            // destination. Example: 5 vertices with the nearest at index 2 give
                            // length 5 − 2 + 2 = 5, holding the user, vertices 2, 3 and 4, then
                            // the destination.
                            var streetsCoordinates = new Coordinate[coordinates.Count - index + 2];
                            // The user's position in degrees is projected into map coordinates to
                            // start the line.
                            var userPoint = SphericalMercator.FromLonLat(new MPoint(userPosition.Longitude, userPosition.Latitude));
                            streetsCoordinates[0] = new Coordinate(userPoint.X, userPoint.Y);

                            for(int i = index; i < coordinates.Count; i++)
                            {
                                streetsCoordinates[i - index + 1] = coordinates[i];
                            }

                            // to holds degrees after CalculateRoute, so it is projected back into
                            // map coordinates here.
                            var tmp = SphericalMercator.FromLonLat(new MPoint(to.X, to.Y));
                            streetsCoordinates[streetsCoordinates.Length - 1] = new Coordinate(tmp.X, tmp.Y);

                            var line = new LineString(streetsCoordinates);

                            // The previous route layer is removed and disposed before its
                            // replacement is built.
                            if (lineLayer != null)
                            {
                                DisplayedMap.Layers.Remove(lineLayer);
                                lineLayer.Dispose();
                                lineLayer = null;
                            }

                            lineLayer = new MemoryLayer
                            {
                                Features = new IFeature[]
                                {

                                        new GeometryFeature {
                                            Styles = outlineStyles,
                                            Geometry = line
                                        },
                                        new GeometryFeature {
                                            Styles = lineStyles,
                                            Geometry = line
                                        }
                                },
                                Name = "LineLayer"
                            };

                            // Pins and marker are taken off and added back after the new route so
                            // they are drawn above it.
                            if (myLoc != null)
                            {
                                DisplayedMap.Layers.Remove(myLoc);
                            }
                            if (pointsLayer != null)
                            {
                                DisplayedMap.Layers.Remove(pointsLayer);
                            }

                            DisplayedMap.Layers.Add(lineLayer);

                            if (pointsLayer != null)
                            {
                                DisplayedMap.Layers.Add(pointsLayer);
                            }
                            if (myLoc != null)
                            {
                                DisplayedMap.Layers.Add(myLoc);
                            }

                            // The arrow points at the nearest vertex, not at the final
                            // destination.
                            nextDest = SphericalMercator.ToLonLat(new MPoint(coordinates[index].X, coordinates[index].Y));
                            us = new MPoint(userPosition.Longitude, userPosition.Latitude);
                            ArrowHead = UpdateArrow(us, nextDest);

                            DisplayedMap.RefreshGraphics();
                        }
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            ExceptionsHandler.LogException(e);
        }
    }

    /// <summary>
    /// Draws the first route layer and starts the compass. The layer is appended after the layers
    /// already on the map.
    /// </summary>
    private void UpdateRoute(NetTopologySuite.Geometries.LineString route)
    {
        // A route that failed has already turned navigation off; nothing is drawn then.
        if (!IsNavigating)
            return;
        lineLayer = new MemoryLayer
        {
            Features = new IFeature[]
            {

                    new GeometryFeature {
                        Styles = outlineStyles,
                        Geometry = route
                    },
                    new GeometryFeature {
                        Styles = lineStyles,
                        Geometry = route
                    }
            },
            Name = "LineLayer"
        };

        // The compass starts here so direction is current by the first redraw during movement.
        NavigationMode();

        DisplayedMap.Layers.Add(lineLayer);
        // RefreshGraphics redraws without moving the view.
        DisplayedMap.RefreshGraphics();
    }
    
    /// <summary>
    /// Hiding the list also takes keyboard focus away from the page element named searcher, if the
    /// current page has one.
    /// </summary>
    private void HideList()
    {
        ShowList = false;
        var searchBar = (SearchBar)Shell.Current.CurrentPage.FindByName("searcher");
        searchBar?.Unfocus();
    }

    /// <summary>
    /// Picks the detail image. The download helper returns "exist" when a local copy is already in
    /// place, a file path when it downloaded one, and an empty string otherwise. Both "exist" and
    /// the empty string fall back to the path stored in defaultIm.
    /// </summary>
    private async Task LoadImFromURL(string url, PhotoDestinationLite defaultIm)
    {
        try
        {
            var localGeoCampus = new GeoCampusLocalDB(SupaClient);

            var path = await localGeoCampus.DownloadImLocallyAndReturnPath(url, defaultIm);

            if (path == "exist")
            {
                PathToImageDetail = ImageSource.FromFile(defaultIm.CheminVersDestination);
            }
            else if (path != String.Empty)
            {
                PathToImageDetail = ImageSource.FromFile(path);
            }
            else
            {
                PathToImageDetail = ImageSource.FromFile(defaultIm.CheminVersDestination);
            }
        }
        catch (System.Exception)
        {
            // On any failure the image is cleared and the user is told.
            PathToImageDetail = null;
            await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors du chargement de l'image de la structure.", "OK");
        }
    }

    /// <summary>
    /// Fills the detail fields for the selected structure, loads its photo and position, centres
    /// the map on it and opens the detail popup. Nothing happens while busy or with nothing
    /// selected. Each branch handles one of the three types and sets only the fields that type has,
    /// so other fields keep values from an earlier selection.
    /// </summary>
    private async void MoveAndShowDetail()
    {
        if(!IsBusy)
        {
            if (SelectedStructInSearch != null)
            {
                // Remembered for ShowPath, because SelectedStructInSearch is cleared at the end.
                selectedStructNavigation = SelectedStructInSearch;

                ShowList = false;
                IsBusy = true;

                var localGeoCampus = new GeoCampusLocalDB(SupaClient);
                var supabase = new SupaDataBase(SupaClient);

                PhotoDestination OnlinePhoto;
                PhotoDestinationLite localPhoto;

                if (SelectedStructInSearch is SurfaceLite)
                {
                    var theSurface = (SurfaceLite)SelectedStructInSearch;                    
                    NomField = theSurface.Nom;
                    DescripField = theSurface.Description;
                    SelectedTypeIndex2 = 3;
                    SelectedSurface = await localGeoCampus.GetTerrainName(theSurface.IdTypeSurface);

                    // The online record supplies the photo URL; the local record supplies the
                    // fallback file.
                    OnlinePhoto = await supabase.GetPhotoDestinatioon(theSurface.IdPhotoDestination);
                    localPhoto = await localGeoCampus.GetPhotoDestinatioon(theSurface.IdPhotoDestination);

                    var posGeo = await localGeoCampus.GetPositionGeo(theSurface.IdPositionGeo);
                    // Stored coordinates are map coordinates; CenterOn below uses them unchanged.
                    lat = posGeo.Latitude;
                    lon = posGeo.Longitude;

                    await LoadImFromURL(OnlinePhoto.CheminVersDestination, localPhoto);
                }
                else if (SelectedStructInSearch is SalleLite)
                {
                    var theSalle = (SalleLite)SelectedStructInSearch;
                    NomField = theSalle.Nom;
                    SelectedProprio = theSalle.Proprio;
                    DescripField = theSalle.Description;
                    // Tag "n/a" marks an untagged room: its capacity goes to Contenance with kind
                    // 1. Any other tag gives kind 2 and fills SelectedTypeSalle and Contenance2.
                    if (theSalle.Tag != "n/a")
                    {
                        SelectedTypeIndex2 = 2;
                        SelectedTypeSalle = theSalle.Tag;
                        Contenance2 = theSalle.Contenance.ToString();
                    }
                    else
                    {
                        SelectedTypeIndex2 = 1;
                        Contenance = theSalle.Contenance.ToString();
                    }

                    OnlinePhoto = await supabase.GetPhotoDestinatioon(theSalle.IdPhotoDestination);
                    localPhoto = await localGeoCampus.GetPhotoDestinatioon(theSalle.IdPhotoDestination);

                    var posGeo = await localGeoCampus.GetPositionGeo(theSalle.IdPositionGeo);
                    lat = posGeo.Latitude;
                    lon = posGeo.Longitude;

                    await LoadImFromURL(OnlinePhoto.CheminVersDestination, localPhoto);
                }
                else if(SelectedStructInSearch is InfrastructureLite)
                {
                    var infrastructure = (InfrastructureLite)SelectedStructInSearch;
                    NomField = infrastructure.Nom;
                    DescripField = infrastructure.Description;
                    SelectedTypeIndex2 = 0;

                    // DateCreationEcole is read with the year at characters 0–3, the month at 5–6
                    // and the day at 8–9, so it needs at least 10 characters. Example:
                    // "2004-09-17" gives "17/09/2004".
                    var year = infrastructure.DateCreationEcole.Remove(4);
                    var month = infrastructure.DateCreationEcole.Remove(0, 5).Remove(2);
                    var day = infrastructure.DateCreationEcole.Remove(0, 8).Remove(2);
                    DateCreationString = $"{day}/{month}/{year}";
                    
                    NomDirigeant = infrastructure.NomDirigeant;

                    OnlinePhoto = await supabase.GetPhotoDestinatioon(infrastructure.IdPhotoDestination);
                    localPhoto = await localGeoCampus.GetPhotoDestinatioon(infrastructure.IdPhotoDestination);

                    var posGeo = await localGeoCampus.GetPositionGeo(infrastructure.IdPositionGeo);
                    lat = posGeo.Latitude;
                    lon = posGeo.Longitude;

                    await LoadImFromURL(OnlinePhoto.CheminVersDestination, localPhoto);
                }

                try
                {
                    // Cleared before the popup, because awaiting ShowPopupAsync only resumes once
                    // the popup closes.
                    IsBusy = false;
                    Detail = new DetailStructureInListLite(this);
                    // Centring is animated over 500 ms, and the 250 ms pause lets it start before
                    // the popup appears.
                    DisplayedMap.Navigator.CenterOn(lon, lat, 500);
                    await Task.Delay(250);
                    await Shell.Current.ShowPopupAsync(Detail);
                }
                catch (System.Exception e)
                {
                    ExceptionsHandler.LogException(e);
                    await Shell.Current.DisplayAlert("Erreur", $"Une erreur s'est produite lors de l'affichage des détails de la structure : \n{e}.", "OK");
                }
                IsBusy = false;
                // Clearing the selection lets the same item be chosen again and raise a change.
                SelectedStructInSearch = null;
            }
        }
    }

    /// <summary>
    /// Called from UpdateRoute and again on the first accepted position while navigating.
    /// </summary>
    private void NavigationMode()
    {
        try
        {
            if (Compass.Default.IsSupported)
            {
                // Register for reading changes, be sure to unsubscribe when finished; a second
                // call (the first fix after navigation started) does not register it twice.
                Compass.Default.ReadingChanged -= Default_ReadingChanged;
                Compass.Default.ReadingChanged += Default_ReadingChanged;
                // The second argument turns on the low-pass filter, which smooths successive
                // headings.
                Compass.Default.Start(SensorSpeed.Default, true);
            }
        }
        catch (System.Exception e)
        {
            ExceptionsHandler.LogException(e);
        }
    }

    /// <summary>
    /// Ends navigation: clears the flag, removes and disposes the route layer, and stops the
    /// compass. Position tracking keeps running.
    /// </summary>
    private void StopNavigationMode()
    {
        try
        {
            IsNavigating = false;
            if (lineLayer != null)
            {
                DisplayedMap.Layers.Remove(lineLayer);
                lineLayer.Dispose();
                lineLayer = null;
            }

            if (Compass.Default.IsSupported)
            {
                Compass.Default.ReadingChanged -= Default_ReadingChanged;
                Compass.Default.Stop();
            }
        }
        catch (System.Exception e)
        {
            ExceptionsHandler.LogException(e);
        }
    }

    /// <summary>
    /// Only stores the heading; the arrow uses it on the next position update.
    /// </summary>
    private void Default_ReadingChanged(object sender, CompassChangedEventArgs e)
    {
        try
        {
            if (Compass.Default.IsSupported)
            {
                direction = e.Reading.HeadingMagneticNorth;
            }
        }
        catch (System.Exception exc)
        {
            ExceptionsHandler.LogException(exc);
        }
    }

    /// <summary>
    /// Toggles position tracking. Turning it on checks GPS and subscribes to updates. Turning it
    /// off is allowed only when not navigating: it stops listening, unhooks the handlers, removes
    /// and disposes the marker, and resets Once.
    /// </summary>
    private async void GetPositionInfos()
    {
        if (!IsShowingLocation)
        {
            IsBusy = true;
            // With GPS off, only the settings prompt is offered and nothing is subscribed.
            if (await geo.IsGPSActivated())
            {
                if (myLoc != null)
                {
                    DisplayedMap.Layers.Add(myLoc);
                }

                try
                {
                    // Arguments: at least 1 second between updates, at least 1 metre of movement,
                    // heading included.
                    await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(1), 1, true, new ListenerSettings
                    {
                        ActivityType = ActivityType.AutomotiveNavigation,
                        AllowBackgroundUpdates = false,
                        DeferLocationUpdates = false,
                        ListenForSignificantChanges = false,
                        PauseLocationUpdatesAutomatically = false
                    });
                    // Handlers are attached only once listening has started.
                    CrossGeolocator.Current.PositionChanged += Current_PositionChanged;
                    CrossGeolocator.Current.PositionError += Current_PositionError;
                    // Set only after listening started and both handlers were attached; if
                    // anything throws, it stays false and the next call tries again.
                    IsShowingLocation = true;
                }
                catch (System.Exception e2)
                {
                    ExceptionsHandler.LogException(e2);
                }
            }
            else
            {
                await geo.ProposeGPSSettingsRedirect();
            }
            IsBusy = false;
        }
        else
        {
            if (!IsNavigating)
            {
                IsBusy = true;
                // Handlers are unhooked only if stopping reported success.
                if (await CrossGeolocator.Current.StopListeningAsync())
                {
                    CrossGeolocator.Current.PositionChanged -= Current_PositionChanged;
                    CrossGeolocator.Current.PositionError -= Current_PositionError;
                }
                if(myLoc != null)
                {
                    DisplayedMap.Layers.Remove(myLoc);
                    myLoc.Dispose();
                }

                Once = true;
                IsShowingLocation = false;
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Not awaited, so the alert is shown without holding up the event.
    /// </summary>
    private void Current_PositionError(object sender, PositionErrorEventArgs e)
    {
        Shell.Current.DisplayAlert("Erreur de position", "Une erreur s'est produite lors de la mise à jour de la position.", "OK");
    }

    /// <summary>
    /// Like StopNavigationMode but leaves lineLayer alone; callers that need the line gone remove
    /// it themselves.
    /// </summary>
    private void DisableNavigationMode()
    {
        try
        {
            IsNavigating = false;
            if (Compass.Default.IsSupported)
            {
                Compass.Default.ReadingChanged -= Default_ReadingChanged;
                Compass.Default.Stop();
            }
        }
        catch (System.Exception e)
        {
            ExceptionsHandler.LogException(e);
        }
    }

    /// <summary>
    /// Handles each position update. With GPS on and CheckPointExistOnMap returning true, it
    /// advances navigation (trims the route, checks arrival, recentres) and moves the marker. If
    /// that check returns false, navigation and tracking end. If GPS is off, navigation is disabled
    /// and GetPositionInfos runs.
    /// </summary>
    private async void Current_PositionChanged(object sender, PositionEventArgs e)
    {
        if (await geo.IsGPSActivated())
        {
            if (e.Position.HasLatitudeLongitude)
            {
                // Plugin positions are in degrees; posG is the same point in map coordinates.
                var location = new MPoint(e.Position.Longitude, e.Position.Latitude);
                var posG = SphericalMercator.FromLonLat(location);

                // Same argument order (y, then x, in map coordinates) as the pin checks in
                // GetPointToAddToMap.
                var pointExist = await CheckPointExistOnMap(posG.Y, posG.X);

                if (pointExist)
                {
                    if (IsNavigating)
                    {
                        UpdateRouteWhileMoving(e.Position);

                        // Vérifie si on est proche de la destination
                        var userLocation = new Location(e.Position.Latitude, e.Position.Longitude);
                        // to is in degrees after CalculateRoute, with Y the latitude and X the
                        // longitude.
                        var destination = new Location(to.Y, to.X);
                        distance = Location.CalculateDistance(userLocation, destination, DistanceUnits.Kilometers);

                        // 25 / 1000.0 is 0.025 km, that is 25 metres; the division is done in
                        // doubles, so it is not 0.
                        if (distance < 25 / 1000.0)
                        {
                            IsNavigating = false;

                            if (lineLayer != null)
                            {
                                DisplayedMap.Layers.Remove(lineLayer);
                                lineLayer.Dispose();
                            }

                            DisableNavigationMode();
                            try
                            {
                                Vibration.Default.Vibrate(TimeSpan.FromSeconds(1));
                            }
                            catch (System.Exception exc)
                            {
                                ExceptionsHandler.LogException(exc);
                                // Not supported on device
                            }

                            await Shell.Current.DisplayAlert("Succès", "Vous êtes arrivé à destination.", "OK");
                        }
                        // While navigating, the map follows the user on every update.
                        DisplayedMap.Navigator.CenterOn(posG, 500);
                    }
                    // The marker moves on every accepted update, navigating or not.
                    UpdateUserLocationOnMap(e.Position);
                }
                else
                {
                    // Tracking is shut down here the same way GetPositionInfos turns it off.
                    if (!IsNavigating)
                    {
                        if (await CrossGeolocator.Current.StopListeningAsync())
                        {
                            CrossGeolocator.Current.PositionChanged -= Current_PositionChanged;
                            CrossGeolocator.Current.PositionError -= Current_PositionError;
                        }
                        if (myLoc != null)
                        {
                            DisplayedMap.Layers.Remove(myLoc);
                            myLoc.Dispose();
                        }

                        Once = true;
                        IsShowingLocation = false;
                    }
                    else
                    {
                        IsNavigating = false;

                        if (lineLayer != null)
                        {
                            DisplayedMap.Layers.Remove(lineLayer);
                            lineLayer.Dispose();
                        }

                        DisableNavigationMode();
                        if (await CrossGeolocator.Current.StopListeningAsync())
                        {
                            CrossGeolocator.Current.PositionChanged -= Current_PositionChanged;
                            CrossGeolocator.Current.PositionError -= Current_PositionError;
                        }
                        if (myLoc != null)
                        {
                            DisplayedMap.Layers.Remove(myLoc);
                            myLoc.Dispose();
                        }

                        Once = true;
                        IsShowingLocation = false;
                    }
                }
                // On the first accepted update after tracking starts, the compass is started if
                // navigating and the map is centred once. Later updates centre only while
                // navigating.
                if (Once && pointExist)
                {
                    if (IsNavigating)
                        NavigationMode();
                    DisplayedMap.Navigator.CenterOn(posG, 500);
                    Once = false;
                }
            }
        }
        else
        {
            // Navigation is ended before GetPositionInfos runs, so that call sees IsNavigating as
            // false.
            if (IsNavigating)
                IsNavigating = false;
            DisableNavigationMode();
            GetPositionInfos(); //dialog to propose turning on the GPS.
        }
    }

    /// <summary>
    /// Keeps a single marker feature. The first call creates the layer with a List, so later calls
    /// can overwrite element 0 through a cast and then notify Mapsui with FeaturesWereModified.
    /// </summary>
    private void UpdateUserLocationOnMap(Position thePosition)
    {
        var location = new MPoint(thePosition.Longitude, thePosition.Latitude);
        var posG = SphericalMercator.FromLonLat(location);

        if(myLoc == null)
        {
            // Created at most once while tracking, and added after the layers present at that
            // moment, so it draws above them.
            myLoc = new MemoryLayer
            {
                Name = "Location",
                Features = new List<IFeature> { new PointFeature(posG) },
                Style = CreateStyleMyLocation("location")
            };

            DisplayedMap.Layers.Add(myLoc);
            DisplayedMap.RefreshGraphics();
        }
        else
        {
            ((List<IFeature>)myLoc.Features)[0] = new PointFeature(posG);
            myLoc.FeaturesWereModified();
            DisplayedMap.RefreshGraphics();
        }
    }

    /// <summary>
    /// Both zoom methods animate over 500 ms.
    /// </summary>
    private void ZoomP()
    {
        DisplayedMap.Navigator.ZoomIn(500);
    }

    private void ZoomM()
    {
        DisplayedMap.Navigator.ZoomOut(500);
    }

    /// <summary>
    /// Does nothing when there are no results, so NumberOfSearchResults is only reset together with
    /// a non-empty list.
    /// </summary>
    private void ClearSearchResults()
    {
        if (Structures != null && Structures.Count > 0)
        {
            Structures.Clear();
            NumberOfSearchResults = 0;
        }
    }

    /// <summary>
    /// Shows the result list and looks up Query, or clears the results when Query is empty; skipped
    /// while busy.
    /// </summary>
    private async void Search()
    {
        if(!IsBusy)
        {
            if (!ShowList)
            {
                ShowList = true;
            }

            try
            {
                // Only the empty string clears; a query of spaces is still looked up.
                if (Query != string.Empty)
                {
                    // The lookup runs on the main thread because it replaces Structures, which the
                    // UI binds to. Exceptions inside this lambda are not caught by the surrounding
                    // try, so the lambda catches its own.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            IsSearching = true;
                            var structures = new GeoCampusLocalDB(SupaClient);
                            Structures = await structures.GetStructures(Query);
                            // The count is taken from the new collection after it replaces the old
                            // one.
                            NumberOfSearchResults = Structures.Count;
                            IsSearching = false;
                        }
                        catch (System.Exception)
                        {
                            IsSearching = false;
                        }
                    });
                }
                else
                {
                    ClearSearchResults();
                }
                    
            }
            catch (System.Exception)
            {
                IsSearching = false;
            }
        }
    }

    /// <summary>
    /// Builds the map. It copies the tile file into app data once and creates a new Map centred on
    /// the start point with a scale bar. It then adds the tile layer and the pin layer above it,
    /// hooks taps and loads the pins.
    /// </summary>
    private async void InitMap()
    {
        IsBusy = true;
        
        await Task.Delay(500);

        var filePath = Path.Combine(FileSystem.Current.AppDataDirectory, "Map_Univ_Talvirex.mbtiles");

        //Initialisation de la carte et chargement depuis un fichier contrairement à l'habitude en ligne (OpenStreetMaps)

        //check if it's already there
        if (!File.Exists(filePath))
        {
            //if not it copies it to the app data folder
            using (var stream = await FileSystem.Current.OpenAppPackageFileAsync("Cartes/Map_Univ_Talvirex.mbtiles"))
            using (var newStream = File.Create(filePath))
            {
                // Package files are only reachable as streams, while the tile source opens the
                // file through an SQLite connection string that needs a path; hence the one-time
                // copy.
                await stream.CopyToAsync(newStream);
            }
        }

        try
        {
            // A new Map on each call; pointsLayer is the same instance every time and is added to
            // the new map, and the tap handler is attached to this map.
            DisplayedMap = new Map();

            var source = new MbTilesTileSource(new SQLiteConnectionString(filePath, true));
            
            //affiche la carte centrée dans l'université
            DisplayedMap.Navigator.CenterOn(1508009.2, 828004.2);
            
            var scaleBarWidget = new ScaleBarWidget(DisplayedMap) { ScaleBarMode = ScaleBarMode.Single, HorizontalAlignment = Mapsui.Widgets.HorizontalAlignment.Left, TextAlignment = Mapsui.Widgets.Alignment.Center };
            DisplayedMap.Widgets.Add(scaleBarWidget);

            //ajoute les éléments à la carte
            DisplayedMap.Layers.Add(new TileLayer(source));
            DisplayedMap.Layers.Add(pointsLayer);

            // L'utilisateur clique sur un élément de la carte
            DisplayedMap.Info += DisplayedMap_Info;

            // A false result means the pins could not be loaded; the map itself stays usable.
            if (!await AddPointsToMap())
            {
                await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'affichage des lieux d'intérêt sur la carte.", "OK");
            }
        }
        catch (System.Exception e)
        {
            ExceptionsHandler.LogException(e);
            await Shell.Current.DisplayAlert("Erreur Carte", "Une erreur s'est produite lors du chargement de la carte.", "OK");
        }

        IsBusy = false;
    }

    /// <summary>
    /// Hit-testing is limited to pointsLayer, so taps on tiles, the route or the marker are
    /// ignored. The "struct" value is the structure object that GetPointToAddToMap stored on the
    /// pin.
    /// </summary>
    private void DisplayedMap_Info(object sender, MapInfoEventArgs e)
    {
        var mapInfo = e.GetMapInfo(new[] { pointsLayer });
        // If it's not a busy state the structure on which we clicked is going to be selected and we try to move to it
        if((mapInfo?.Feature != null) && (mapInfo.Feature is PointFeature) && (IsNotBusy))
        {
            SelectedStructInSearch = mapInfo.Feature["struct"];
            selectedStructNavigation = SelectedStructInSearch;
            MoveAndShowDetail();
        }
    }

    /// <summary>
    /// Reads the embedded image on every call and returns it as an image source, or null for an
    /// unknown type or a missing resource.
    /// </summary>
    private string GetImageSource(string typeStruct)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();

            if(typeStruct == "surf")
            {
                // Charger l'image en tant que ressource intégrée
                var stream = assembly.GetManifestResourceStream("GeoCampus.Resources.Images.gpssurface.png");

                if (stream != null)
                {
                    var memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    return "base64-content://" + Convert.ToBase64String(memoryStream.ToArray()); // Fournit l'image
                }
            }
            else if (typeStruct == "infra")
            {
                var stream = assembly.GetManifestResourceStream("GeoCampus.Resources.Images.gpsinfra.png");

                if (stream != null)
                {
                    var memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    return "base64-content://" + Convert.ToBase64String(memoryStream.ToArray()); // Fournit l'image
                }
            }
            else if (typeStruct == "sal")
            {
                var stream = assembly.GetManifestResourceStream("GeoCampus.Resources.Images.gpssalle.png");

                if (stream != null)
                {
                    var memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    return "base64-content://" + Convert.ToBase64String(memoryStream.ToArray()); // Fournit l'image
                }
            }
            else if (typeStruct == "location")
            {
                var stream = assembly.GetManifestResourceStream("GeoCampus.Resources.Images.location.png");
                if (stream != null)
                {
                    var memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    return "base64-content://" + Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            // Reached for unknown type names and for missing resources.
            return null;
        }
        catch (System.Exception ex)
        {
            ExceptionsHandler.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Pin symbol: the image is scaled to 0.07 and shifted by 335 along y; each call reads the
    /// resource again through GetImageSource.
    /// </summary>
    private ImageStyle CreateStyle(string type)
    {
        double offsety = 335;

        var imageSource = GetImageSource(type);

        return new ImageStyle
        {
            Image = imageSource,
            Offset = new Offset(0.0, offsety),
            SymbolScale = 0.07,
        };
    }

    /// <summary>
    /// Keeps the first character and lower-cases the rest, so "BATIMENT A" becomes "Batiment a".
    /// The name must not be empty, since First() throws on an empty string.
    /// </summary>
    private LabelStyle CreateLabelStyle(string labelText)
    {
        return new LabelStyle
        {
            Text = labelText.First() + labelText.Remove(0, 1).ToLower(),
            ForeColor = Mapsui.Styles.Color.Black,
            BackColor = new Mapsui.Styles.Brush(Mapsui.Styles.Color.Transparent),
            Font = new Mapsui.Styles.Font
            {
                Size = 14, // Réduire la taille du texte
                FontFamily = "Ubuntu" // Ajuster la police 
            },
            Offset = new Offset(0.0, 10.0),
            HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
            VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Center,
            Halo = new Pen(Mapsui.Styles.Color.White, 1d)
        };

    }

    /// <summary>
    /// Marker style with no offset, so the image sits centred on the position, at scale 0.03.
    /// </summary>
    private ImageStyle CreateStyleMyLocation(string type)
    {
        var imageSource = GetImageSource(type);

        return new ImageStyle
        {
            Image = imageSource,
            SymbolScale = 0.03
        };
    }

    /// <summary>
    /// Returns a styled pin for one structure, or null when the object is none of the three types
    /// or CheckPointExistOnMap returns false. The stored position is used directly as map
    /// coordinates, x from Longitude and y from Latitude.
    /// </summary>
    private async Task<PointFeature> GetPointToAddToMap(object theStruct)
    {
        var localGeoCampus = new GeoCampusLocalDB(SupaClient);
        PointFeature point;
        PositionGeoLite positionGeo;

        if (theStruct is InfrastructureLite)
        {
            var theInfra = (InfrastructureLite)theStruct;

            positionGeo = await localGeoCampus.GetPositionGeo(theInfra.IdPositionGeo);

            var pointExist = await CheckPointExistOnMap(positionGeo.Latitude, positionGeo.Longitude);

            if (pointExist)
            {
                point = new PointFeature(positionGeo.Longitude, positionGeo.Latitude);
                // The structure is kept on the feature under "struct" so DisplayedMap_Info can
                // find it from a tap.
                point["struct"] = theInfra;
                point.Styles.Add(CreateStyle("infra"));
                point.Styles.Add(CreateLabelStyle(theInfra.Nom));
                return point;
            }
        }
        else if (theStruct is SalleLite)
        {
            var theSalle = (SalleLite)theStruct;

            positionGeo = await localGeoCampus.GetPositionGeo(theSalle.IdPositionGeo);

            var pointExist = await CheckPointExistOnMap(positionGeo.Latitude, positionGeo.Longitude);

            if (pointExist)
            {
                point = new PointFeature(positionGeo.Longitude, positionGeo.Latitude);
                point["struct"] = theSalle;
                point.Styles.Add(CreateStyle("sal"));
                point.Styles.Add(CreateLabelStyle(theSalle.Nom));
                return point;
            }
        }
        else if (theStruct is SurfaceLite)
        {
            var theSurface = (SurfaceLite)theStruct;

            positionGeo = await localGeoCampus.GetPositionGeo(theSurface.IdPositionGeo);

            var pointExist = await CheckPointExistOnMap(positionGeo.Latitude, positionGeo.Longitude);

            if (pointExist)
            {
                point = new PointFeature(positionGeo.Longitude, positionGeo.Latitude);
                point["struct"] = theSurface;
                point.Styles.Add(CreateStyle("surf"));
                point.Styles.Add(CreateLabelStyle(theSurface.Nom));
                return point;
            }
        }
        return null;
    }

    /// <returns>True if the opération succeed</returns>
    private async Task<bool> AddPointsToMap()
    {
        // Rebuilds all pins in the order rooms, surfaces, infrastructures. The list is cleared
        // first, so repeated calls from InitMap and UpdateDB replace pins rather than duplicate
        // them. On any exception false is returned and the layer may hold only part of the pins.
        try
        {
            var localGeoCampus = new GeoCampusLocalDB(SupaClient);
            var listOfSalles = await localGeoCampus.GetSalles();
            var listOfSurfaces = await localGeoCampus.GetSurfaces();
            var listOfInfras = await localGeoCampus.GetInfras();

            ((List<IFeature>)pointsLayer.Features).Clear();

            foreach (var theSalle in listOfSalles)
            {
                PointFeature? point = await GetPointToAddToMap(theSalle);
                if (point != null)
                    ((List<IFeature>)pointsLayer.Features).Add(point);
            }

            foreach (var theSurface in listOfSurfaces)
            {
                var point = await GetPointToAddToMap(theSurface);
                if(point != null)
                    ((List<IFeature>)pointsLayer.Features).Add(point);
            }

            foreach (var theInfra in listOfInfras)
            {
                var point = await GetPointToAddToMap(theInfra);
                if(point != null)
                    ((List<IFeature>)pointsLayer.Features).Add(point);
            }

            // Mapsui is told the features changed before the redraw.
            pointsLayer.FeaturesWereModified();
            DisplayedMap.RefreshGraphics();
            return true;
        }
        catch (System.Exception e)
        {
            ExceptionsHandler.LogException(e);
            return false;
        }
    }

    /// <summary>
    /// Asks for confirmation, refreshes the local database and reloads the pins, with a separate
    /// alert for each outcome. The pins are reloaded even when the refresh reports failure.
    /// IsUpdating blocks a second run meanwhile.
    /// </summary>
    private async void UpdateDB()
    {
        if (!IsBusy && !IsUpdating)
        {
            if (await Shell.Current.DisplayAlert("Confirmation", "Êtes-vous sûr de vouloir mettre à jour les données géographiques de cette carte ? \nNB: Cela nécessite une connexion à internet.", "Oui", "Non"))
            {
                IsUpdating = true;
                var localGeoCampus = new GeoCampusLocalDB(SupaClient);
                // The refresh is awaited before the pins are reloaded, so the pins show whatever
                // the local database holds afterwards.
                var verify = await localGeoCampus.UpdateLocalDb();
                var checkPointsAdded = await AddPointsToMap();
                if (verify)
                {
                    await Shell.Current.DisplayAlert("Succès", "Les données géographiques ont été mise à jour avec succès.", "OK");
                }
                else
                {
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de la mise à jour des données géographiques.", "OK");
                }

                if (checkPointsAdded == false)
                {
                    await Shell.Current.DisplayAlert("Erreur", "Une erreur s'est produite lors de l'affichage des lieux d'intérêt sur la carte.", "OK");
                }
                IsUpdating = false;
            }
        }
    }
}
