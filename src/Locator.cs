using System;
using System.Device.Location;
using System.Threading;

namespace RadioGo
{
    // "stations near me": asks Windows for the location;
    // when that gives nothing, the location is the weather city
    static class Locator
    {
        public sealed class Point { public double Lat, Lon; public string From = ""; }

        /// <summary>
        /// Windows is tried first, for up to 12 seconds, then the saved weather place. Null comes
        /// back when neither gives a location.
        /// </summary>
        public static Point Find(string weatherPlace)
        {
            Point p = FromWindows(TimeSpan.FromSeconds(12));
            if (p != null) return p;
            Weather.Place w = Weather.Place.FromLine(weatherPlace);
            return w == null ? null : new Point { Lat = w.Lat, Lon = w.Lon, From = w.Name };
        }

        // what Windows locates you as; null when it refused or does not know
        public static Point FromWindows(TimeSpan wait)
        {
            // Any exception from the location API counts as "no location".
            try
            {
                using (var watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default))
                {
                    // No permission prompt is shown, so a refusal just returns null.
                    if (!watcher.TryStart(suppressPermissionPrompt: true, timeout: wait))
                        return null;
                    // The poll gets its own full wait after TryStart, so the total can reach about
                    // twice the given wait.
                    DateTime end = DateTime.UtcNow + wait;
                    while (DateTime.UtcNow < end)
                    {
                        // Disabled means location is off or denied, and polling further cannot
                        // help.
                        if (watcher.Status == GeoPositionStatus.Disabled) return null;
                        GeoCoordinate c = watcher.Position?.Location;
                        if (c != null && !c.IsUnknown)
                            return new Point { Lat = c.Latitude, Lon = c.Longitude, From = "your location" };
                        Thread.Sleep(200);
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
