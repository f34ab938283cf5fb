using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Windows.Devices.Geolocation;

namespace DraleRel
{
    class LocationManager:ILocationManager
    {
        private IDiagnosticLog Log;
        private string ns;

        public LocationManager(string ns)
        {
            this.ns = ns;
            this.Log = InstanceManager.Environment[ns].GetLogger<LocationManager>();
            Task.Run(()=>this.UpdateLocation());
        }

        public Windows.Devices.Geolocation.Geocoordinate Location { get; private set; }

        public bool IsLocationAvailable { get { return this.Location != null; } }
      
        private async Task UpdateLocation()
        {
            try
            {
                this.Log.Trace("Updating location");
                var locator = new Geolocator();
                var location = await locator.GetGeopositionAsync();                
                
                this.Location = location.Coordinate;
                Task.Delay(InstanceManager.Environment[this.ns].LocationUpdateDelay).ContinueWith(task => this.UpdateLocation());
            }
            catch (Exception e)
            {
                this.Log.Error("Can not update location", e);
            }
            
        }

        public Dictionary<string,string> AsUrlPost()
        {
            if (!this.IsLocationAvailable)
                return new Dictionary<string, string>();

            var res = new Dictionary<string, string>();
            res.Add("demo[location][accuracyMeters]", this.Location.Accuracy.ToString());
            res.Add("demo[location][lat]", this.Location.Point.Position.Latitude.ToString());
            res.Add("demo[location][long]", this.Location.Point.Position.Longitude.ToString());
            res.Add("demo[location][speedMetersPerSecond]", (this.Location.Speed == null || Double.IsInfinity(this.Location.Speed.Value) || Double.IsNaN(this.Location.Speed.Value)) ? "0" : this.Location.Speed.Value.ToString());
            res.Add("demo[location][timestampMillis]", Math.Round(this.Location.Timestamp.TimeOfDay.TotalMilliseconds).ToString());

            return res;
        }
    }
}
