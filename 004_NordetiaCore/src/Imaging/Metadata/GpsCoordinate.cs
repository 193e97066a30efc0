using System;
using System.Globalization;

namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// One GPS coordinate, latitude or longitude, held as signed decimal degrees (Numeric):
    /// positive is north or east, negative south or west. Degrees, Minutes and Seconds split the
    /// absolute value, and Ref gives the hemisphere letter that EXIF stores beside them.
    /// </summary>
    public class GpsCoordinate
    {
        public enum LatOrLons
        {
            Latitude,
            Longitude
        }

        public GpsCoordinate()
        {
        }

        public GpsCoordinate(LatOrLons latOrLon, double numeric)
        {
            LatOrLon = latOrLon;
            Numeric = numeric;
        }

        public LatOrLons LatOrLon { get; set; }

        /// <summary>
        /// Signed decimal degrees.
        /// </summary>
        public double Numeric { get; set; }

        /// <summary>
        /// True when Numeric is a number within -90..90 for a latitude or -180..180 for a longitude.
        /// </summary>
        public bool IsValidCoordinate
        {
            get
            {
                var limit = LatOrLon == LatOrLons.Latitude ? 90d : 180d;
                return !double.IsNaN(Numeric) && Math.Abs(Numeric) <= limit;
            }
        }

        /// <summary>
        /// N or S for a latitude, E or W for a longitude; zero counts as N or E.
        /// </summary>
        public string Ref
        {
            get
            {
                if (LatOrLon == LatOrLons.Latitude)
                {
                    return Numeric < 0 ? "S" : "N";
                }
                return Numeric < 0 ? "W" : "E";
            }
        }

        public double Degrees
        {
            get
            {
                CalculateDegreesMinutesSeconds(out var degrees, out _, out _);
                return degrees;
            }
        }

        public double Minutes
        {
            get
            {
                CalculateDegreesMinutesSeconds(out _, out var minutes, out _);
                return minutes;
            }
        }

        public double Seconds
        {
            get
            {
                CalculateDegreesMinutesSeconds(out _, out _, out var seconds);
                return seconds;
            }
        }

        /// <summary>
        /// Splits the absolute value into whole degrees, whole minutes and seconds (with their
        /// fraction, rounded to 1/10000 s). Example: -33.8675 gives 33, 52, 3.
        /// </summary>
        public void CalculateDegreesMinutesSeconds(out double degrees, out double minutes, out double seconds)
        {
            var absolute = Math.Abs(Numeric);
            degrees = Math.Floor(absolute);
            var remainder = (absolute - degrees) * 60d;
            minutes = Math.Floor(remainder);
            seconds = Math.Round((remainder - minutes) * 60d, 4);
            // Rounding can carry a full minute (59.99999 s).
            if (seconds >= 60d)
            {
                seconds -= 60d;
                minutes += 1d;
            }
            if (minutes >= 60d)
            {
                minutes -= 60d;
                degrees += 1d;
            }
        }

        /// <summary>
        /// The coordinate for display, e.g. 33° 52' 3" S.
        /// </summary>
        public string DegreesMinutesSeconds
        {
            get
            {
                CalculateDegreesMinutesSeconds(out var degrees, out var minutes, out var seconds);
                return string.Format(CultureInfo.CurrentCulture, "{0}° {1}' {2:0.##}\" {3}", degrees, minutes, seconds, Ref);
            }
        }

        public override string ToString()
        {
            return Numeric.ToString(CultureInfo.InvariantCulture);
        }
    }
}
