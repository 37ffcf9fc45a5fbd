/*
 * Computes the great-circle distance between two latitude/longitude pairs given in degrees,
 * treating the Earth as a sphere. The unit of the result follows the mean Earth radius picked by
 * the measurement argument.
 */
using System;

namespace EventsApp
{
    /// <summary>
    /// Great-circle distance between two points (haversine formula).
    /// </summary>
    public static class DistanceCalculation
    {
        public enum GeoCodeCalcMeasurement
        {
            Miles,
            Kilometers
        }

        public static class GeoCodeCalc
        {
            public static double CalcDistance(double lat1, double lng1, double lat2, double lng2, GeoCodeCalcMeasurement m)
            {
                // Any value other than Kilometers uses the radius in miles.
                var radius = m == GeoCodeCalcMeasurement.Kilometers ? 6371.0 : 3958.8;
                double rad(double degrees) => degrees * Math.PI / 180;
                var dLat = rad(lat2 - lat1);
                var dLng = rad(lng2 - lng1);
                // a is the squared half-chord between the points. For example, one degree of
                // latitude on the same meridian gives about 111.2 km.
                var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(rad(lat1)) * Math.Cos(rad(lat2)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
                return radius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            }
        }
    }
}
