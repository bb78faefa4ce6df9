using System.Globalization;
using System.Text.Json;
using GeoCampus.Handlers;
using Mapsui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Location = Microsoft.Maui.Devices.Sensors.Location;

namespace GeoCampus.Services
{
    /// <summary>
    /// GPS state and walking paths for the map. Paths come from an OSRM-style server whose base
    /// URL is the setting GEOCAMPUS_ROUTER_URL (default: the public OSRM server).
    /// </summary>
    public class GeoSystem
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        //le GPS donne-t-il une position ?
        public async Task<bool> IsGPSActivated()
        {
            try
            {
                var location = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
                return location is not null;
            }
            catch (FeatureNotEnabledException)
            {
                return false;
            }
            catch (FeatureNotSupportedException)
            {
                return false;
            }
            catch (PermissionException)
            {
                return false;
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return false;
            }
        }

        //propose d'ouvrir les paramètres pour activer le GPS
        public async Task ProposeGPSSettingsRedirect()
        {
            try
            {
                if (await Shell.Current.DisplayAlert("GPS désactivé", "La localisation de votre appareil semble désactivée ou refusée à GeoCampus. Voulez-vous ouvrir les paramètres pour l'activer ?", "Oui", "Non"))
                {
                    AppInfo.Current.ShowSettingsUI();
                }
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
            }
        }

        /// <summary>
        /// Walking path between two lon/lat points (X = longitude), as Locations in path order;
        /// empty when the server cannot be reached or finds no route.
        /// </summary>
        public async Task<Location[]> CalculatePath(MPoint from, MPoint to)
        {
            try
            {
                string baseUrl = Environment.GetEnvironmentVariable("GEOCAMPUS_ROUTER_URL");
                if (string.IsNullOrWhiteSpace(baseUrl))
                    baseUrl = "https://router.project-osrm.org";

                string url = string.Format(CultureInfo.InvariantCulture,
                    "{0}/route/v1/foot/{1},{2};{3},{4}?overview=full&geometries=geojson",
                    baseUrl.TrimEnd('/'), from.X, from.Y, to.X, to.Y);

                using var response = await Http.GetAsync(url);
                response.EnsureSuccessStatusCode();
                using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());

                // routes[0].geometry.coordinates : paires [lon, lat]
                var coordinates = json.RootElement.GetProperty("routes")[0].GetProperty("geometry").GetProperty("coordinates");
                var path = new List<Location>();
                foreach (var point in coordinates.EnumerateArray())
                {
                    path.Add(new Location(point[1].GetDouble(), point[0].GetDouble()));
                }
                return path.ToArray();
            }
            catch (Exception E)
            {
                ExceptionsHandler.LogException(E);
                return Array.Empty<Location>();
            }
        }
    }
}
