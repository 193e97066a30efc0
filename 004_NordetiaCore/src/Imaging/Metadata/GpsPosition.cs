namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// A GPS position: latitude, longitude and, when known, altitude in metres. A position made
    /// with the parameterless constructor has NaN coordinates and is not a valid coordinate, so
    /// writers clear the GPS fields for it.
    /// </summary>
    public class GpsPosition
    {
        /// <summary>
        /// How many dimensions the position has, numbered as the EXIF GPSMeasureMode tag (2 or 3).
        /// </summary>
        public enum Dimensions
        {
            NotSpecified = 0,
            XY = 2,
            XYZ = 3
        }

        public GpsPosition()
            : this(double.NaN, double.NaN)
        {
        }

        public GpsPosition(double latitude, double longitude)
        {
            Latitude = new GpsCoordinate(GpsCoordinate.LatOrLons.Latitude, latitude);
            Longitude = new GpsCoordinate(GpsCoordinate.LatOrLons.Longitude, longitude);
        }

        public GpsPosition(double latitude, double longitude, double altitude)
            : this(latitude, longitude)
        {
            Altitude = altitude;
        }

        public GpsCoordinate Latitude { get; set; }

        public GpsCoordinate Longitude { get; set; }

        /// <summary>
        /// Metres above sea level, or null when not known.
        /// </summary>
        public double? Altitude { get; set; }

        public double LatitudeAsDouble => Latitude?.Numeric ?? double.NaN;

        public double LongitudeAsDouble => Longitude?.Numeric ?? double.NaN;

        /// <summary>
        /// XY when latitude and longitude are both set, XYZ when the altitude is set too.
        /// </summary>
        public Dimensions Dimension
        {
            get
            {
                if (Latitude == null || Longitude == null)
                {
                    return Dimensions.NotSpecified;
                }
                return Altitude.HasValue ? Dimensions.XYZ : Dimensions.XY;
            }
        }

        /// <summary>
        /// True when both coordinates are set and within range.
        /// </summary>
        public bool IsValidCoordinate =>
            Latitude != null && Longitude != null && Latitude.IsValidCoordinate && Longitude.IsValidCoordinate;

        public override string ToString()
        {
            return IsValidCoordinate ? Latitude.DegreesMinutesSeconds + " " + Longitude.DegreesMinutesSeconds : string.Empty;
        }
    }
}
