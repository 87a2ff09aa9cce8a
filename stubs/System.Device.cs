// Stand-in for System.Device (the Windows location service), which Mono does not have. Built as
// System.Device.dll beside RadioGo.exe, where Mono loads it in place of the framework's assembly.
// Only the members that src/Locator.cs calls are here. The watcher reports the position given in
// RADIOGO_LOCATION as "lat,lon" (invariant numbers); without it, location is disabled.
using System;
using System.Globalization;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }

    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }

    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate(double.NaN, double.NaN);
        /// <summary>
        /// The System.Device GeoCoordinate constructor throws ArgumentOutOfRangeException for a
        /// latitude outside -90 to 90 or a longitude outside -180 to 180; this stub stores any
        /// value it is given.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public bool IsUnknown { get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); } }

        public static bool operator ==(GeoCoordinate left, GeoCoordinate right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return ReferenceEquals(left, right);
            return left.Latitude.Equals(right.Latitude) && left.Longitude.Equals(right.Longitude);
        }
        public static bool operator !=(GeoCoordinate left, GeoCoordinate right) { return !(left == right); }
        public override bool Equals(object obj) { return this == obj as GeoCoordinate; }
        public override int GetHashCode() { return Latitude.GetHashCode() ^ Longitude.GetHashCode(); }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T position) { Timestamp = timestamp; Location = position; }
        public DateTimeOffset Timestamp { get; private set; }
        public T Location { get; private set; }
    }

    public class GeoCoordinateWatcher : IDisposable
    {
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            Status = GeoPositionStatus.NoData;
            Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);
        }

        public GeoPositionStatus Status { get; private set; }
        public GeoPosition<GeoCoordinate> Position { get; private set; }

        /// <summary>
        /// Both arguments are ignored here; the System.Device watcher waits up to the timeout for
        /// location data before returning, while this stub answers at once from the environment
        /// variable.
        /// </summary>
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            var parts = (Environment.GetEnvironmentVariable("RADIOGO_LOCATION") ?? "").Split(',');
            double lat, lon;
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
            {
                Status = GeoPositionStatus.Disabled;
                return false;
            }
            Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, new GeoCoordinate(lat, lon));
            Status = GeoPositionStatus.Ready;
            return true;
        }

        public void Dispose() { }
    }
}
