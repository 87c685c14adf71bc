// Stand-in for Windows.Devices.Geolocation and its Geofencing: the device's position, which the
// system side sets (SystemHost.MoveDevice), with its history, and the geofence monitor.
namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public interface IGeoshape { }

    public sealed class Geopoint : IGeoshape
    {
        public Geopoint(BasicGeoposition position)
        {
            Position = position;
        }

        public BasicGeoposition Position { get; }
    }

    public sealed class Geocircle : IGeoshape
    {
        public Geocircle(BasicGeoposition position, double radius)
        {
            Center = position;
            Radius = radius;
        }

        public BasicGeoposition Center { get; }
        public double Radius { get; }

        /// <summary>Whether a position lies in the circle (great-circle distance, in metres).</summary>
        internal bool Contains(BasicGeoposition position)
        {
            double toRadians = Math.PI / 180;
            double dLat = (position.Latitude - Center.Latitude) * toRadians;
            double dLon = (position.Longitude - Center.Longitude) * toRadians;
            double a = Math.Pow(Math.Sin(dLat / 2), 2)
                + Math.Cos(Center.Latitude * toRadians) * Math.Cos(position.Latitude * toRadians) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(a)) <= Radius;
        }
    }

    public sealed class Geocoordinate
    {
        internal Geocoordinate(BasicGeoposition position, DateTimeOffset timestamp)
        {
            Point = new Geopoint(position);
            Timestamp = timestamp;
        }

        public Geopoint Point { get; }
        public DateTimeOffset Timestamp { get; }
    }

    public sealed class Geoposition
    {
        internal Geoposition(BasicGeoposition position, DateTimeOffset timestamp)
        {
            Coordinate = new Geocoordinate(position, timestamp);
        }

        public Geocoordinate Coordinate { get; }
    }

    public sealed class Geolocator
    {
        private static readonly List<Geoposition> History = new List<Geoposition>();
        private static TaskCompletionSource<Geoposition> fix = new TaskCompletionSource<Geoposition>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal static Geoposition Current => fix.Task.IsCompleted ? fix.Task.Result : null;

        /// <summary>Waits, as the device does, until it has a position.</summary>
        public Task<Geoposition> GetGeopositionAsync() => fix.Task;

        public static Task<IReadOnlyList<Geoposition>> GetGeopositionHistoryAsync(DateTimeOffset startTime)
        {
            lock (History)
            {
                return Task.FromResult<IReadOnlyList<Geoposition>>(History.Where(p => p.Coordinate.Timestamp >= startTime).ToList());
            }
        }

        internal static void MoveTo(BasicGeoposition position)
        {
            var geoposition = new Geoposition(position, DateTimeOffset.UtcNow);
            lock (History)
            {
                History.Add(geoposition);
            }

            if (!fix.TrySetResult(geoposition))
            {
                fix = new TaskCompletionSource<Geoposition>(TaskCreationOptions.RunContinuationsAsynchronously);
                fix.SetResult(geoposition);
            }
        }
    }
}

namespace Windows.Devices.Geolocation.Geofencing
{
    public sealed class Geofence
    {
        public Geofence(string id, IGeoshape geoshape)
        {
            Id = id;
            Geoshape = geoshape;
        }

        public string Id { get; }
        public IGeoshape Geoshape { get; }
        internal bool Reported { get; set; }
    }

    public sealed class GeofenceStateChangeReport
    {
        internal GeofenceStateChangeReport(Geofence geofence)
        {
            Geofence = geofence;
        }

        public Geofence Geofence { get; }
    }

    public sealed class GeofenceMonitor
    {
        public static GeofenceMonitor Current { get; } = new GeofenceMonitor();

        public IList<Geofence> Geofences { get; } = new List<Geofence>();

        public Geoposition LastKnownGeoposition => Geolocator.Current;

        /// <summary>Reports each geofence once, when the device position has moved out of its circle.</summary>
        public IReadOnlyList<GeofenceStateChangeReport> ReadReports()
        {
            var position = Geolocator.Current;
            var reports = new List<GeofenceStateChangeReport>();
            if (position == null)
            {
                return reports;
            }

            // Only leaving a circle is reported, judged from the current position at read time,
            // and each geofence at most once; Windows also reports entering and removal, with the
            // new state in each report.
            foreach (var geofence in Geofences.Where(g => !g.Reported && g.Geoshape is Geocircle circle && !circle.Contains(position.Coordinate.Point.Position)))
            {
                geofence.Reported = true;
                reports.Add(new GeofenceStateChangeReport(geofence));
            }

            return reports;
        }
    }
}
