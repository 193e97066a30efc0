/*
 * Writes image metadata by running the exiftool executable with command-line arguments built up in
 * memory. A write has three steps. StartMetadataWriteOperation opens it, then the Set methods
 * append tag assignments to a shared StringBuilder, and each Set method throws
 * InvalidOperationException if no operation is open. CommitToImage then adds the charset and the
 * target file, runs the tool once and closes the operation. AttemptMetadataRepair is separate and
 * runs a single repair command directly on a file.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Nordetia.Core;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Windows.Tray.Services.Imaging
{
    public class ExifToolService : ServiceBase, IMetadataRepairService, IIfdMetadataWriterService
    {
		#region Members

		private readonly IPlatformServices _platformServices;
		/// <summary>
		/// True between StartMetadataWriteOperation and CommitToImage; the Set methods require it,
		/// and a second start is refused while it is set.
		/// </summary>
		private bool _isInitialized = false;
		/// <summary>
		/// Collects the tag arguments of the open operation, each ending in a space so the next can
		/// be appended directly; it is replaced with a fresh builder at start and at commit.
		/// </summary>
		private StringBuilder _stringBuilder;
		/// <summary>
		/// Set by the setters for date, description, location and keywords; at commit it triggers a
		/// check of the file's current encoding and adds the -charset argument.
		/// </summary>
		private bool _verifyCharacterEncoding = false;

		#endregion Members

		public ExifToolService(IPlatformServices platformServices) : base(nameof(ExifToolService))
		{
			_platformServices = platformServices;
		}

		#region IMetadataRepairService

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool AttemptMetadataRepair(string imageFilePath)
		{
            Logger.Debug("Attempting image metadata repair on " + imageFilePath + "...");
            // Both checks return false before any process starts, so an empty or missing path
            // never reaches exiftool.
            if (String.IsNullOrEmpty(imageFilePath))
			{
                Logger.Warn("image file path not specified.");
                return false;
			}
			if (!File.Exists(imageFilePath))
			{
                Logger.Warn("image could not be found.");
                return false;
			}

			//execute the command
			string command = String.Format(@"""{0}"" -fast -actualizecheckall=2 -overwrite_original -a -u", imageFilePath);
			// Success is judged only by the text exiftool prints: any output containing "image
			// files updated" counts, whatever number of files it reports.
			bool isSuccessful = Execute(command).IndexOf("image files updated") >= 0;
            Logger.Debug("exiftool returned: " + isSuccessful);

			return isSuccessful;
		}

		#endregion IMetadataRepairService


		#region IIfdMetadataWriterService

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetDateTimeTaken(DateTime? dateTimeTaken)
		{
            Logger.Debug("Setting date time taken: " + dateTimeTaken + "...");
            EnsureInitialized();
			// A null date clears the six date tags with empty assignments; a value writes the same
			// moment to all six.
			if (dateTimeTaken == null)
			{
				_stringBuilder.Append("-DateTimeOriginal= ");
				_stringBuilder.Append("-CreateDate= ");
				_stringBuilder.Append("-ModifyDate= ");
				_stringBuilder.Append("-MetadataDate= ");
				_stringBuilder.Append("-DateCreated= ");
				_stringBuilder.Append("-DateTimeDigitized= ");
			}
			else
			{
				// The colon-separated pattern with the invariant culture keeps the text
				// independent of the current culture's date separators.
				string date = dateTimeTaken.Value.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
				_stringBuilder.Append(String.Format("-DateTimeOriginal=\"{0}\" ", date));
				_stringBuilder.Append(String.Format("-ModifyDate=\"{0}\" ", date));
				_stringBuilder.Append(String.Format("-MetadataDate=\"{0}\" ", date));
				_stringBuilder.Append(String.Format("-xmp-photoshop:DateCreated=\"{0}\" ", date));
				_stringBuilder.Append(String.Format("-CreateDate=\"{0}\" ", date));
				_stringBuilder.Append(String.Format("-DateTimeDigitized=\"{0}\" ", date));
			}
			_verifyCharacterEncoding = true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetDescription(string description)
		{
            Logger.Debug("Setting description: " + description + "...");
            EnsureInitialized();
			description = EscapeString(description);
			// The escaped text goes to two tags, ImageDescription and Description, in a single
			// append.
			_stringBuilder.Append(@"-ImageDescription=""" + description + @""" -Description=""" + description + @""" ");
			_verifyCharacterEncoding = true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetLocationCreated(GpsPosition gpsPosition, Address address)
		{
            Logger.Debug("Setting location created...");
            EnsureInitialized();

			//gps
			if (gpsPosition == null || gpsPosition.IsValidCoordinate == false)
			{
				_stringBuilder.Append(@"-gpslatitude= ");
				_stringBuilder.Append(@"-gpslatituderef= ");
				_stringBuilder.Append(@"-gpslongitude= ");
				_stringBuilder.Append(@"-gpslongituderef= ");
			}
			else
			{
				double degrees;
				double minutes;
				double seconds;

				//latitude
				gpsPosition.Latitude.CalculateDegreesMinutesSeconds(out degrees, out minutes, out seconds);
				// The invariant culture keeps a dot in fractional values, so a culture that uses a
				// comma cannot change the written number; the hemisphere ref is written as its own
				// tag.
				_stringBuilder.Append(String.Format(CultureInfo.InvariantCulture, @"-gpslatitude=""{0} {1} {2}"" ", new Object[] { degrees, minutes, seconds }));
				_stringBuilder.Append(String.Format(@"-gpslatituderef=""{0}"" ", gpsPosition.Latitude.Ref));

				//longitude
				gpsPosition.Longitude.CalculateDegreesMinutesSeconds(out degrees, out minutes, out seconds);
				_stringBuilder.Append(String.Format(CultureInfo.InvariantCulture, @"-gpslongitude=""{0} {1} {2}"" ", new Object[] { degrees, minutes, seconds }));
				_stringBuilder.Append(String.Format(@"-gpslongituderef=""{0}"" ", gpsPosition.Longitude.Ref));
			}

			//address
			if (address != null)
			{
				//city
				if (!String.IsNullOrWhiteSpace(address.City))
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedCity=""" + EscapeString(address.City.Left(32)) + @""" ");
				}
				else
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedCity= ");
				}
				
				//countryname
				if (!String.IsNullOrWhiteSpace(address.Country))
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedCountryName=""" + EscapeString(address.Country.Left(64)) + @""" ");
				}
				else
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedCountryName= ");
				}
				//provincestate
				if (!String.IsNullOrWhiteSpace(address.Region))
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedProvinceState=""" + EscapeString(address.Region.Left(32)) + @""" ");
				}
				else
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedProvinceState= ");
				}
				//sublocation
				if (!String.IsNullOrWhiteSpace(address.AddressLine))
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedSublocation=""" + EscapeString(address.AddressLine.Left(32)) + @""" ");
				}
				else
				{
					_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedSublocation= ");
				}
			}
			else
			{
				_stringBuilder.Append(@"-XMP-iptcExt:LocationCreatedCity= -XMP-iptcExt:LocationCreatedCountryName= -XMP-iptcExt:LocationCreatedProvinceState= -XMP-iptcExt:LocationCreatedSublocation= ");
			}
			_verifyCharacterEncoding = true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetKeywords(string[] keywords)
		{
            Logger.Debug("Setting keywords (" + keywords?.Count() + ")...");

			EnsureInitialized();
			// A null or empty array appends nothing and leaves the encoding flag unchanged.
			if (keywords != null && keywords.Any())
			{
				foreach (string s in keywords)
				{
                    //Note: for xmp xml Subject is used for keywords
                    _stringBuilder.Append(@"-subject+=""" + EscapeString(s) + @""" ");
				}
				// Traced with ["a","b"], the result is -subject+="a" -subject+="b" followed by
				// -subject="a b"; if any keyword holds a space, -keywords= is appended instead of
				// the joined value.
				if (!keywords.Any(x => x.Contains(" ")))
				{
					_stringBuilder.Append(@"-subject=""" + String.Join(" ", keywords.Select(x => EscapeString(x))) + @""" ");
				}
				else
				{
					_stringBuilder.Append(@"-keywords= ");
				}
				_verifyCharacterEncoding = true;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetOrientation(MetadataEnums.Orientations orientation)
		{
            Logger.Debug("Setting orientation: " + orientation + "...");

			EnsureInitialized();
			// "#": the number itself, not matched against exiftool's orientation names.
			_stringBuilder.Append(@"-orientation#=""" + (int)orientation + @""" ");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetTitle(string title)
		{
            Logger.Debug("Setting title: " + title + "...");

			EnsureInitialized();
			title = EscapeString(title);
			_stringBuilder.Append(@"-title=""" + title + @""" ");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetAuthor(string author)
		{
            Logger.Debug("Setting author: " + author + "...");

			EnsureInitialized();
			_stringBuilder.Append(@"-Artist=""" + EscapeString(author) + @""" ");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetCopyright(string copyright)
		{
            Logger.Debug("Setting copyright: " + copyright + "...");

			EnsureInitialized();
			_stringBuilder.Append(@"-Copyright=""" + EscapeString(copyright) + @""" ");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool StartMetadataWriteOperation()
		{
			// Refusing a second start keeps the arguments of an open operation from being dropped
			// by a new builder.
			if (_isInitialized)
			{
				//already in use
				return false;
			}

			_verifyCharacterEncoding = false;
			_stringBuilder = new StringBuilder();
			_isInitialized = true;
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CommitToImage(string imageFilePath)
		{
			if (!_isInitialized)
			{
                Logger.Warn("Operation was not initialized before CommitToImage()");
                return false;
			}

			//if there is nothing to do
			if (_stringBuilder.Length <= 0)
			{
                Logger.Warn("There was no metadata to write");
				_isInitialized = false;
                return true;
			}

			// When the flag is set and the file's reported encoding is not utf-8, the XMP block is
			// first cleared and refilled from the file's own XMP tags. This includes the empty
			// result when no encoding line is found. The output of this run is ignored.
			if (_verifyCharacterEncoding && !String.Equals(GetOriginalCharacterEncodingName(imageFilePath), "utf-8", StringComparison.InvariantCultureIgnoreCase))
			{
				Execute(@"-XMP:All= -XMP:All<XMP:All -overwrite_original """ + imageFilePath + @"""");
			}

			//build final command
			StringBuilder commandBuilder = new StringBuilder(_stringBuilder.ToString());
			if (_verifyCharacterEncoding)
			{
				commandBuilder.Append(" " + GetCharsetArgument());	//must be before image path
			}
			commandBuilder.Append(@"-overwrite_original """ + imageFilePath + @"""");

			//execute
			_isInitialized = false;
			_stringBuilder = new StringBuilder();
			// Unlike the repair check, a commit counts as successful only if the output contains
			// exactly "1 image files updated".
			return Execute(commandBuilder.ToString()).IndexOf("1 image files updated") >= 0;
		}

		#endregion IIfdMetadataWriterService

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetCharsetArgument()
		{
			string encoding = GetCharacterEncodingParameter();
			if (!String.IsNullOrEmpty(encoding))
			{
				return "-charset filename=" + encoding + " ";
			}
			return String.Empty;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetCharacterEncodingParameter()
		{
			// Maps the shell's code page to the charset name passed to exiftool; any code page not
			// listed falls back to cp1252.
			switch (_platformServices.GetShellCharacterEncoding().CodePage)
			{
				case 1252:
					return "cp1252";
				case 1250:
					return "cp1250";
				case 1251:
					return "cp1251";
				case 1253:
					return "cp1253";
				case 1254:
					return "cp1254";
				case 1255:
					return "cp1255";
				case 1256:
					return "cp1256";
				case 1257:
					return "cp1257";
				case 1258:
					return "cp1258";
				case 874:
					return "tcs";
				case 65001:
					return "utf8";
				default:
					return "cp1252";
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void EnsureInitialized()
		{
			if (!_isInitialized)
			{
				throw new InvalidOperationException("Call StartNewMetadataOperation() before performing operations.");
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string Execute(string args)
		{
            Logger.Debug("Executing exiftool command as: '" + args + " -execute -echo1 {ready}'...");

			//setup and execute process
			ProcessStartInfo processStartInfo = new ProcessStartInfo(@"exiftool.exe");
			// Arguments are passed verbatim, so each caller quotes the file path itself.
			processStartInfo.Arguments = args;							//arguments
			processStartInfo.RedirectStandardOutput = true;				//redirect output
			processStartInfo.UseShellExecute = false;					//use process as the parent shell
			processStartInfo.CreateNoWindow = true;						//there is no window

			//execute
			StringBuilder stringBuilder = new StringBuilder();
			using (Process process = Process.Start(processStartInfo))
			{
				// Reading standard output to the end before WaitForExit keeps a full pipe from
				// blocking the child while this process waits for it; standard error is not
				// redirected.
				stringBuilder.Append(process.StandardOutput.ReadToEnd());
				process.WaitForExit();
			}
			string output = stringBuilder.ToString();

			if (output.Length > 0)
			{
                Logger.Debug("exiftool produced output: " + output);
            }
            else
            {
                Logger.Debug("exiftool produced output: (nothing)");
            }
			return output;
		}

		/// <summary>
		/// Pad with \\ due to a bug
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string EscapeString(string s)
		{
			// Traced, a"b becomes a""b and a\b becomes a\\b. The last replace turns a run of four
			// quotes into \\, so an input of "" ends as \\. A null input returns null.
			return s?.Replace(@"""", @"""""").Replace(@"\", @"\\").Replace(@"""""""""", @"\\");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetOriginalCharacterEncodingName(string imageFilePath)
		{
			// The filename charset is set to utf8 for this read-only run, which prints the file's
			// tags.
			string command = "-charset filename=utf8 \"" + imageFilePath + "\"";
			string output = Execute(command);
			if (output.Contains("Character encoding:"))
			{
				// Traced with output "Character encoding: UTF-8\n…", the colon after the label is
				// found and the text after it is cut at the first newline and trimmed, giving
				// "UTF-8". If the label is absent, an empty string is returned.
				int colonIndex = output.IndexOf(':', output.IndexOf("Character encoding:"));
				if (colonIndex >= 0)
				{
					return output.Substring(colonIndex + 1).Split('\n')[0].Trim();
				}
			}
			return String.Empty;
		}

		#endregion Methods
	}
}
