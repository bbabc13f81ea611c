/*
 * Spherical-earth geometry on latitude/longitude in degrees, used for GeoLocation values:
 * projecting a point along a bearing, surface and 3D distance in feet, bearings, and signed angle
 * differences. The GeoLocation overloads only unpack coordinates and forward to the double
 * versions. Most angles are degrees, but bearing, heading_delta and GetAngleBetweenRadians work in
 * radians, so convert before mixing them with the degree methods. Every method is static and keeps
 * no state.
 */
using System;

namespace P3DAircraftSelector
{
    class GeoCalc
    {
        /// <summary>
        /// Solves the forward great-circle problem. Distance becomes an angle by dividing by the
        /// 3440 radius, so distanceMiles must be in that radius's unit. Latitude comes from the
        /// spherical sine rule and longitude from Atan2 of the east and north components. Altitude,
        /// pitch, bank, heading and speed are copied from the start, and heading is not set to the
        /// travel bearing.
        /// </summary>
        public static GeoLocation FindPointAtDistanceFrom(GeoLocation startPoint, double initialBearingDegrees,
            double distanceMiles)
        {
            double initialBearingRadians = DegreesToRadians(initialBearingDegrees);

            const double radiusMiles = 3440;

            double distanceRadians = distanceMiles/radiusMiles; // Angular distance covered on earth’s surface

            double sinDist = Math.Sin(distanceRadians);
            double cosDist = Math.Cos(distanceRadians);


            double lat1Radians = DegreesToRadians(startPoint.Latitude);
            double lon1Radians = DegreesToRadians(startPoint.Longitude);

            double sinLat1Radians = Math.Sin(lat1Radians);
            double cosLat1Radians = Math.Cos(lat1Radians);

            double lat2Radians = Math.Asin((sinLat1Radians*cosDist) + (cosLat1Radians*sinDist*Math.Cos(initialBearingRadians)));

            double lon2Radians = lon1Radians +
                                 Math.Atan2(Math.Sin(initialBearingRadians)*sinDist*cosLat1Radians,
                                     cosDist - sinLat1Radians*Math.Sin(lat2Radians));


            return new GeoLocation(RadiansToDegrees(lat2Radians), RadiansToDegrees(lon2Radians), startPoint.Altitude,startPoint.Pitch,startPoint.Bank,startPoint.Heading,startPoint.Speed);
        }

        public static double distanceFeet(GeoLocation loc1, GeoLocation loc2)
        {
            return distanceFeet(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
        }

        public static double degreeBearing(GeoLocation loc1, GeoLocation loc2)
        {

            return degreeBearing(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
        }




        /// <summary>
        /// Converts feet at 6076.12 per unit of the 3440 radius, then raises the new point's
        /// altitude, leaving startPoint unchanged.
        /// </summary>
        public static GeoLocation FindPointAtDistanceFrom(GeoLocation startPoint, double initialBearingDegrees,
            double distanceFeet, double altitudeOffsetFeet)
        {
            GeoLocation newLocation = FindPointAtDistanceFrom(startPoint, initialBearingDegrees,
                distanceFeet/6076.12);
            newLocation.Altitude = newLocation.Altitude + altitudeOffsetFeet;
            return newLocation;

        }


        /// <summary>
        /// Treats surface distance and altitude difference as perpendicular legs, so Altitude must
        /// be in feet; e.g. 3000 ft apart and 4000 ft higher gives 5000 ft.
        /// </summary>
        public static double absoluteDistanceFeet(GeoLocation loc1, GeoLocation loc2)
        {
            double xyDistance = distanceFeet(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
            double zDistance = Math.Abs(loc1.Altitude - loc2.Altitude);
            return Math.Sqrt((xyDistance*xyDistance) + (zDistance*zDistance));

        }

        public static double distanceFeet(double lat1, double lon1, double lat2, double lon2)
        {
            if ((lat1 == lat2) && (lon1 == lon2))
            {
                return 0;
            }
            else
            {
                double theta = lon1 - lon2;
                double dist = Math.Sin(DegreesToRadians(lat1))*Math.Sin(DegreesToRadians(lat2)) +
                              (Math.Cos(DegreesToRadians(lat1))*Math.Cos(DegreesToRadians(lat2))*
                               Math.Cos(DegreesToRadians(theta)));
                // Rounding can push the cosine just past ±1 for nearly identical or opposite
                // points, where Acos would return NaN.
                if (dist > 1)
                {
                    dist = 1;
                }
                if (dist < -1)
                {
                    dist = -1;
                }
                dist = Math.Acos(dist);
                dist = RadiansToDegrees(dist);
                // Degrees of arc times 60 times 1.1515 gives statute miles, and times 5280 gives
                // feet, about 364,800 ft per degree.
                dist = dist*60*1.1515*5280;
                return dist;
            }
        }

        /// <summary>
        /// Rhumb-line (constant course) bearing in degrees 0..360: y is the difference of
        /// Mercator-stretched latitudes.
        /// </summary>
        public static double degreeBearing(double lat1, double lon1, double lat2, double lon2)
        {
            double longDiff = DegreesToRadians(lon2 - lon1);
            double y = Math.Log(Math.Tan(DegreesToRadians(lat2)/2 + Math.PI/4)/Math.Tan(DegreesToRadians(lat1)/2 + Math.PI/4));

            // Takes the shorter way across the antimeridian; e.g. lon1 170 and lon2 -170 give
            // -340°, which becomes +20° (east).
            if (Math.Abs(longDiff) > Math.PI)
            {
                longDiff = longDiff > 0
                    ? -(2.0*Math.PI - longDiff)
                    : (2.0*Math.PI + longDiff);
            }
           
            return ToBearing(Math.Atan2(longDiff, y));
        }

        /// <summary>
        /// True when bearing lies counter-clockwise of heading within half a turn, both in degrees
        /// 0..360. For heading 90, bearings 30 and 300 are left and 200 is not; for heading 270,
        /// 200 is left. A bearing equal to heading returns false.
        /// </summary>
        public static bool isLeft(double heading, double bearing)
        {
            if (heading <= 180)
            {
                if (bearing < heading)
                {
                    return true;
                }
                else
                {
                    // Bearing is at or clockwise of heading here, but bearings above the wrapped
                    // reciprocal are still left; e.g. heading 90 gives low 270.
                    var low = heading - 180;
                    if (low < 0)
                    {
                        low = low + 360;
                        if (bearing > low)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                if (bearing < heading && bearing > (heading - 180))
                {
                    return true;
                }
            }

            return false;
        }

        public static double DegreesToRadians(double degrees)
        {
            const double degToRadFactor = Math.PI/180;
            return degrees*degToRadFactor;
        }

        public static double RadiansToDegrees(double radians)
        {
            const double radToDegFactor = 180/Math.PI;
            return radians*radToDegFactor;
        }

        /// <summary>
        /// Adding 360 before % keeps Atan2 output non-negative; e.g. -90 becomes 270.
        /// </summary>
        public static double ToBearing(double radians)
        {
            //convert from -PI to PI, to 0 - 360 scale for heading
            return (RadiansToDegrees(radians) + 360)%360;
        }


        /// <summary>
        /// Initial great-circle bearing: takes degrees but returns radians in 0..2π.
        /// </summary>
        public static double bearing(double lat1d, double lon1d, double lat2d, double lon2d)
        {
            double lat1 = deg2rad(lat1d);
            double lon1 = deg2rad(lon1d);
            double lat2 = deg2rad(lat2d);
            double lon2 = deg2rad(lon2d);

            double dLon = lon2 - lon1;

            double y = Math.Sin(dLon)*Math.Cos(lat2);
            double x = Math.Cos(lat1)*Math.Sin(lat2) - Math.Sin(lat1)*Math.Cos(lat2)*Math.Cos(dLon);
            double radians = (Math.Atan2(y, x) + Math.PI*2.0)%(Math.PI*2.0);
            return radians;

        }

        /// <summary>
        /// Signed turn in radians within (-π, π]; e.g. desired 3.5 and current 0 give 3.5, which
        /// becomes about -2.78. Inputs should lie in 0..2π because C# % keeps a negative sign.
        /// </summary>
        public static double heading_delta(double desired, double current)
        {
            double r = (desired - current + Math.PI*2.0)%(Math.PI*2.0);
            if (r > Math.PI)
            {
                r -= Math.PI*2.0;
            }
            return r;
        }

        public static double deg2rad(double deg)
        {
            return (deg*Math.PI)/180.0;
        }

        public static double rad2deg(double rad)
        {
            return (rad*180.0)/Math.PI;
        }


        /// <summary>
        /// Signed shortest rotation from angleA to angleB within (-π, π]; an exact half turn
        /// returns +π.
        /// </summary>
        public static double GetAngleBetweenRadians(double angleA, double angleB)
        {
            double delta = angleB - angleA;
            double deltaAbs = Math.Abs(angleB - angleA);
            if (deltaAbs <= Math.PI)
            {
                //same deal - 180 should be positive
                if (deltaAbs != Math.PI)
                {
                    return delta;
                }
                return deltaAbs;

            }
            if (angleB > angleA)
            {
                return deltaAbs - (Math.PI*2.0);
            }

            return (Math.PI*2.0) - deltaAbs;
        }

        /// <summary>
        /// E.g. A 350 and B 10 give delta -340, which wraps to +20; A 10 and B 350 give -20.
        /// </summary>
        public static double GetAngleBetweenDegrees(double angleA, double angleB)
        {
            double delta = angleB - angleA;
            double deltaAbs = Math.Abs(angleB - angleA);
            if (deltaAbs <= 180)
            {
                if (deltaAbs != 180)
                {
                    return delta;
                }
                return deltaAbs;
            }
            if (angleB > angleA)
            {
                return deltaAbs - 360.00;
            }

            return 360.00 - deltaAbs;
        }


    }
}
