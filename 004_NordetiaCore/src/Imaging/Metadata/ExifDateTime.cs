using System.Text;

namespace Nordetia.Core.Imaging.Metadata;

/// <summary>
/// Wrapper for DateTime that handles EXIF-formatted date/time strings (yyyy:MM:dd HH:mm:ss, no timezone)
/// This prevents .NET from incorrectly interpreting EXIF dates as UTC regardless of the Kind parameter
/// </summary>
public class ExifDateTime
{
    private DateTime dateTime;

    /// <summary>
    /// Initialize with a DateTime value
    /// </summary>
    /// <param name="dateTime">The underlying DateTime value</param>
    public ExifDateTime(DateTime dateTime)
    {
        this.dateTime = dateTime;
    }

    /// <summary>
    /// Initialize by parsing an EXIF-formatted string
    /// </summary>
    /// <param name="exifString">Date/time string in EXIF format (yyyy:MM:dd HH:mm:ss)</param>
    public ExifDateTime(string exifString)
    {
        // Null, wrong-length, all-zero or unparseable input leaves DateTime.MinValue, and no
        // exception is thrown.
        dateTime = new DateTime();

        // Length 19 is exactly yyyy:MM:dd HH:mm:ss. The separator characters are not checked; only
        // the digit positions are copied.
        if (!String.IsNullOrEmpty(exifString) && exifString.Length == 19 && exifString != "0000:00:00 00:00:00")
        {
            // 2009/03/28T07:39:52
            StringBuilder newDateString = new StringBuilder();
            // The colon-separated EXIF date is rebuilt with slashes and a T so that
            // DateTime.TryParse accepts it.
            newDateString.Append(exifString.Substring(0, 4));
            newDateString.Append("/");
            newDateString.Append(exifString.Substring(5, 2));
            newDateString.Append("/");
            newDateString.Append(exifString.Substring(8, 2));
            newDateString.Append("T");
            newDateString.Append(exifString.Substring(11, 2));
            newDateString.Append(":");
            newDateString.Append(exifString.Substring(14, 2));
            newDateString.Append(":");
            newDateString.Append(exifString.Substring(17, 2));

            DateTime testDate;
            // TryParse uses the current culture. Only the ticks are kept, under Local kind, so the
            // clock time read from the string is not shifted.
            if (DateTime.TryParse(newDateString.ToString(), out testDate))
            {
                // Create a new DateTime with Kind set to Local to prevent timezone conversion
                this.dateTime = new DateTime(testDate.Ticks, DateTimeKind.Local);
            }
        }
    }

    /// <summary>
    /// Returns the stored DateTime
    /// </summary>
    /// <returns>The underlying DateTime value</returns>
    public DateTime ToDateTime()
    {
        return this.dateTime;
    }

    /// <summary>
    /// Converts the DateTime back to EXIF format (yyyy:MM:dd HH:mm:ss)
    /// </summary>
    /// <returns>EXIF-formatted string</returns>
    public string ToExifString()
    {
        // The "s" format gives yyyy-MM-ddTHH:mm:ss, and the two replacements turn it into EXIF
        // form. An unparsed value therefore yields "0001:01:01 00:00:00", not the all-zero form.
        string exifDateTimeStr = dateTime.ToString("s");
        exifDateTimeStr = exifDateTimeStr.Replace("-", ":");
        exifDateTimeStr = exifDateTimeStr.Replace("T", " ");

        return exifDateTimeStr;
    }

    /// <summary>
    /// Returns string representation of the underlying DateTime
    /// </summary>
    /// <returns>String representation</returns>
    public override string ToString()
    {
        // Uses the current culture's format, not the EXIF form.
        return dateTime.ToString();
    }
}
