// Stands in for Google Play services (Android.Gms.*): availability, the Tasks bridge, and Maps recording what the app draws.
using Android.App;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.OS;

namespace Android.Gms.Common
{
    public sealed class ConnectionResult : Java.Lang.Object { public const int Success = 0, ServiceMissing = 1; }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        internal static bool available = true;
        GoogleApiAvailability() { }
        public static GoogleApiAvailability Instance { get; } = new();
        public virtual int IsGooglePlayServicesAvailable(Context context) => available ? ConnectionResult.Success : ConnectionResult.ServiceMissing;
        /// <summary>
        /// This stub counts any code other than Success as user-resolvable, whereas Play services
        /// does so only for some codes, such as a missing, disabled or outdated service.
        /// </summary>
        public virtual bool IsUserResolvableError(int errorCode) => errorCode != ConnectionResult.Success;
        /// <summary>
        /// Every non-success code gives the same text in this stub, whereas Play services names
        /// each code.
        /// </summary>
        public virtual string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "SERVICE_MISSING";
    }
}

namespace Android.Gms.Tasks
{
    // A Play-services task: the work runs on the thread pool and AsAsync awaits it.
    public abstract class Task : Java.Lang.Object
    {
        internal abstract System.Threading.Tasks.Task<Java.Lang.Object> Work { get; }
    }
    internal sealed class WorkTask : Task
    {
        internal WorkTask(Func<Java.Lang.Object> work) { Work = System.Threading.Tasks.Task.Run(work); }
        internal override System.Threading.Tasks.Task<Java.Lang.Object> Work { get; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static async System.Threading.Tasks.Task<TResult> AsAsync<TResult>(this Android.Gms.Tasks.Task task) where TResult : Java.Lang.Object => (TResult)await task.Work;
    }
}

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback { void OnMapReady(GoogleMap googleMap); }

    public sealed class CameraUpdate : Java.Lang.Object { internal CameraPosition position; }
    public sealed class CameraUpdateFactory : Java.Lang.Object
    {
        public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition) => new() { position = cameraPosition };
    }

    public sealed class GoogleMapOptions : Java.Lang.Object
    {
        internal int mapType;
        public GoogleMapOptions() { }
        public GoogleMapOptions InvokeMapType(int mapType) { this.mapType = mapType; return this; }
        /// <summary>
        /// This stub drops the zoom-control and compass settings, whereas the real options keep
        /// them.
        /// </summary>
        public GoogleMapOptions InvokeZoomControlsEnabled(bool enabled) => this;
        public GoogleMapOptions InvokeCompassEnabled(bool enabled) => this;
    }

    // Records markers, circles and the camera, for the screen to list.
    public sealed class GoogleMap : Java.Lang.Object
    {
        public const int MapTypeNormal = 1;
        internal readonly List<Marker> markers = new();
        internal readonly List<Circle> circles = new();
        internal CameraPosition camera;
        internal GoogleMap() { }
        /// <summary>
        /// Setting this never checks location permission in this stub, whereas the real map throws
        /// SecurityException when the permission is not granted.
        /// </summary>
        public bool MyLocationEnabled { get; set; }
        public Marker AddMarker(MarkerOptions options) { var m = new Marker { position = options.position }; markers.Add(m); return m; }
        public Circle AddCircle(CircleOptions options) { var c = new Circle { options = options }; circles.Add(c); return c; }
        /// <summary>
        /// The camera jumps straight to the new position, with no animation and no callbacks,
        /// whereas the real map animates the move.
        /// </summary>
        public void AnimateCamera(CameraUpdate update) { camera = update.position; }
        public void Clear() { markers.Clear(); circles.Clear(); }
        internal IEnumerable<string> Lines() => markers.Select(m => "marker " + m.position).Concat(circles.Select(c => $"circle {c.options.center} {c.options.radius} m"))
            .Append(camera == null ? "camera -" : $"camera {camera.target} zoom {camera.zoom}");
    }

    // The map's view: the screen lists what the map shows.
    public class MapView : Android.Widget.FrameLayout { internal GoogleMap map; public MapView(Context context) : base(context) { } }

    public class MapFragment : Android.App.Fragment
    {
        internal GoogleMapOptions options;
        internal GoogleMap map;
        public static MapFragment NewInstance(GoogleMapOptions options) => new() { options = options };
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState) => new MapView(Activity) { map = map ??= new GoogleMap() };
        // The map is ready on the UI thread after the request, as with Play services.
        public virtual void GetMapAsync(IOnMapReadyCallback callback) => Looper.MainLooper.Post(() => callback.OnMapReady(map ??= new GoogleMap()), 0);
    }
}

namespace Android.Gms.Maps.Model
{
    public sealed class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
        public override string ToString() => $"lat/lng: ({Latitude},{Longitude})";
    }

    public sealed class Marker : Java.Lang.Object { internal LatLng position; }
    public sealed class MarkerOptions : Java.Lang.Object
    {
        internal LatLng position;
        public MarkerOptions() { }
        public MarkerOptions SetPosition(LatLng latlng) { position = latlng; return this; }
    }

    public sealed class Circle : Java.Lang.Object { internal CircleOptions options; }
    public sealed class CircleOptions : Java.Lang.Object
    {
        internal LatLng center;
        internal double radius;
        internal int fillColor, strokeColor;
        internal float strokeWidth;
        public CircleOptions() { }
        public CircleOptions InvokeCenter(LatLng center) { this.center = center; return this; }
        public CircleOptions InvokeRadius(double radius) { this.radius = radius; return this; }
        public CircleOptions InvokeFillColor(int color) { fillColor = color; return this; }
        public CircleOptions InvokeStrokeColor(int color) { strokeColor = color; return this; }
        public CircleOptions InvokeStrokeWidth(float width) { strokeWidth = width; return this; }
    }

    public sealed class CameraPosition : Java.Lang.Object
    {
        internal LatLng target;
        internal float zoom, bearing, tilt;
        public static Builder InvokeBuilder() => new();
        public sealed class Builder : Java.Lang.Object
        {
            readonly CameraPosition p = new();
            public Builder Target(LatLng location) { p.target = location; return this; }
            public Builder Zoom(float zoom) { p.zoom = zoom; return this; }
            public Builder Bearing(float bearing) { p.bearing = bearing; return this; }
            public Builder Tilt(float tilt) { p.tilt = tilt; return this; }
            public CameraPosition Build() => p;
        }
    }
}
