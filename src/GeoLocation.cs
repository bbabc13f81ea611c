/*
 * Mutable holder for a position (latitude and longitude in degrees, plus altitude) along with
 * attitude and speed. Each constructor fills a leading subset of the seven values in a fixed order
 * and leaves the rest at 0. GeoCalc reads the coordinates, builds results through the
 * seven-argument constructor and changes Altitude through its setter.
 */
namespace P3DAircraftSelector
{


    public class GeoLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Pitch { get; set; }
        public double Bank { get; set; }
        public double Heading { get; set; }
        public double Speed { get; set; }

        public GeoLocation(double lat, double lon)
        {
            Latitude = lat;
            Longitude = lon;
        }

        public GeoLocation(double lat, double lon, double alt)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
        }

        public GeoLocation(double lat, double lon, double alt, double heading)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Heading = heading;
        }

        public GeoLocation(double lat, double lon, double alt, double pitch, double bank, double heading)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Pitch = pitch;
            Bank = bank;
            Heading = heading;
        }

        public GeoLocation(double lat, double lon, double alt, double pitch, double bank, double heading, double speed)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Pitch = pitch;
            Bank = bank;
            Heading = heading;
            Speed = speed;
        }

        /// <summary>
        /// Copies all seven values into a new instance, so later changes to either object do not
        /// affect the other.
        /// </summary>
        public GeoLocation clone()
        {
            return new GeoLocation(Latitude, Longitude, Altitude, Pitch, Bank, Heading, Speed);
        }


    }

}
