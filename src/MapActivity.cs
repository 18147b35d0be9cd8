/*
 * Shows a Google map around a position passed in through the launching intent's lat and lon
 * extras, drawing a 200 metre circle there. Two buttons jump between that position and the
 * device's last known location. The map arrives asynchronously: OnCreate requests it through the
 * fragment, and OnMapReady stores it in _map and draws the first view. Both button handlers rely
 * on _map from then on.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps;
using Android.Locations;
using Android.Gms.Maps.Model;
using Android.Graphics;
using System;

namespace LantaTec
{
    [Activity(Label = "MapActivity", Exported = false)]
    public class MapActivity : Activity, IOnMapReadyCallback
    {
        private int defaultzoom = 16;

        LatLng plantPosition;
        GoogleMap _map;
        MapFragment _mapFragment;
        LocationManager locationManager;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.mapview);
            locationManager = (LocationManager)GetSystemService(LocationService);

            // Missing extras default to 0, which puts the position at latitude 0, longitude 0.
            float lat = Intent.GetFloatExtra("lat", 0);
            float lon = Intent.GetFloatExtra("lon", 0);

            plantPosition = new LatLng(lat, lon);

            InitMapFragment();
            SetupPlantPosButton();
            SetupMyPosButton();
        }
        protected override void OnResume()
        {
            base.OnResume();
        }

        private void InitMapFragment()
        {
            // Looks up an existing fragment by tag first, so a recreated activity reuses the
            // fragment the FragmentManager restored instead of adding a second map to
            // Resource.Id.map.
            _mapFragment = FragmentManager.FindFragmentByTag("map") as MapFragment;

            if (_mapFragment == null)
            {
                GoogleMapOptions mapOptions = new GoogleMapOptions()
                    .InvokeMapType(GoogleMap.MapTypeNormal)
                    .InvokeZoomControlsEnabled(true)
                    .InvokeCompassEnabled(true);
                Android.App.FragmentTransaction fragTx = FragmentManager.BeginTransaction();
                _mapFragment = MapFragment.NewInstance(mapOptions);
                fragTx.Add(Resource.Id.map, _mapFragment, "map");
                fragTx.Commit();

            }

            _mapFragment.GetMapAsync(this);
        }

        private void goToMyPosition()
        {
            try
            {

                //FIND USER POSITION
                Criteria criteria = new Criteria();
                // Passing true limits the choice to enabled providers. If none is enabled, there
                // is no cached fix, or the map isn't ready yet, the resulting exception is caught
                // below, and the button only logs a message.
                String bestProvider = locationManager.GetBestProvider(criteria, true);
                Location lastLocation = locationManager.GetLastKnownLocation(bestProvider);


                // Center on the user position using anim
                CameraPosition.Builder builder = CameraPosition.InvokeBuilder();
                builder.Target(new LatLng(lastLocation.Latitude, lastLocation.Longitude));
                builder.Zoom(defaultzoom);
                builder.Bearing(0);
                builder.Tilt(0);
                CameraPosition cameraPosition = builder.Build();

                _map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(cameraPosition));

                //Add the marker where the user is
                MarkerOptions options = new MarkerOptions();// Creates a new Marker Option using the builder design pattern
                options.SetPosition(new LatLng(lastLocation.Latitude, lastLocation.Longitude));
                // Clearing removes both the previous user marker and the plant circle. That is why
                // the circle is redrawn after the new marker is added.
                _map.Clear();
                _map.AddMarker(options);

                drawCircle(plantPosition);

            }
            catch
            {
                Console.WriteLine("Error retrieving user position");

            }
        }

        private void goToPlantPosition()
        {
            CameraPosition.Builder builder = CameraPosition.InvokeBuilder();
            builder.Target(plantPosition);
            builder.Zoom(defaultzoom);
            builder.Bearing(0);
            builder.Tilt(0);
            CameraPosition cameraPosition = builder.Build();

            // The null-conditional means a tap before OnMapReady has set _map is simply ignored.
            _map?.AnimateCamera(CameraUpdateFactory.NewCameraPosition(cameraPosition));
        }

        private void drawCircle(LatLng point)
        {
            CircleOptions circleOptions = new CircleOptions();
            circleOptions.InvokeCenter(point);
            // Radius is in metres. A fill alpha of 100 out of 255 gives a blue about 39% opaque
            // over the map.
            circleOptions.InvokeRadius(200);
            circleOptions.InvokeStrokeColor(Color.Black);
            circleOptions.InvokeFillColor(Color.Argb(100, 0, 0, 255));
            circleOptions.InvokeStrokeWidth(2);

            _map.AddCircle(circleOptions);


        }


        private void SetupPlantPosButton()
        {
            Button gotoPlantPOS = FindViewById<Button>(Resource.Id.plantPlant);
            gotoPlantPOS.Click += delegate
            {
                goToPlantPosition();

            };
        }

        public void OnMapReady(GoogleMap map)
        {
            _map = map;
            drawCircle(plantPosition);
            goToPlantPosition();
            _map.MyLocationEnabled = true;
        }

        private void SetupMyPosButton()
        {
            Button gotoYourPOS = FindViewById<Button>(Resource.Id.myPlant);
            gotoYourPOS.Click += delegate
            {
                goToMyPosition();

            };
        }


    }

}
