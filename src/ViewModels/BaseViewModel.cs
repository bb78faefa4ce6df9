/*
 * Base view model that tracks a busy flag and checks whether a coordinate falls inside the extent
 * of a bundled MBTiles map. On first use the map file is copied from the app package into app
 * data. It is then opened through SQLite as a tile layer, and the layer's extent is tested against
 * the point.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using BruTile.MbTiles;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Microsoft.Maui.Storage;
using NetTopologySuite.Geometries;
using SQLite;
using System;
using GeoCampus.Handlers;

namespace GeoCampus.ViewModels
{
    public partial class BaseViewModel : ObservableObject
    {
        /// <summary>
        /// Setting IsBusy also raises a change notification for IsNotBusy, so bindings to either
        /// stay in sync.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotBusy))]
        private bool isBusy;

        public bool IsNotBusy => !IsBusy;

        protected readonly double pausetime = 0.5;
        /// <summary>
        /// Waits pausetime seconds, half a second, then clears IsBusy, which callers are expected
        /// to have set beforehand.
        /// </summary>
        protected async Task Pause()
        {
            // Pause for a short duration
            await Task.Delay(TimeSpan.FromSeconds(pausetime));
            IsBusy = false;
        }
        protected async Task<bool> CheckPointExistOnMap(double lat, double lon)
        {
            // detection si les points sont sur la carte


            var filePath = Path.Combine(FileSystem.Current.AppDataDirectory, "Map_Univ_Talvirex.mbtiles");
            // The copy runs only when the file is missing, and any failure here is outside the try
            // and reaches the caller.
            if (!File.Exists(filePath))
            {
                using var stream = await FileSystem.Current.OpenAppPackageFileAsync("Cartes/"+ "Map_Univ_Talvirex.mbtiles");
                using var newStream = File.Create(filePath);
                await stream.CopyToAsync(newStream);
            }




            try
            {
                var map = new Mapsui.Map();

                var connection = new SQLite.SQLiteConnectionString(filePath, true);
                var source = new BruTile.MbTiles.MbTilesTileSource(connection);
                var tlay = new TileLayer(source);

                map.Layers.Add(tlay);

                // MPoint takes x before y, so longitude goes first.
                var point = new MPoint(lon, lat);
                // The map's extent comes from the single tile layer added above; exceptions while
                // loading are logged and reported as false.
                if (map.Extent.Contains(point))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                GeoCampus.Handlers.ExceptionsHandler.LogException(ex);
                return false;
            }

        }



    }
}
