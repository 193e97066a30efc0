using System;
using System.Diagnostics;

namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// Provides utilities for checking ExifTool availability and version
    /// </summary>
    public static class ExifToolVersionChecker
    {
        /// <summary>
        /// Minimum required ExifTool version (12.50)
        /// </summary>
        public const string MinimumRequiredVersion = "12.50";

        /// <summary>
        /// Recommended ExifTool version for latest features
        /// </summary>
        public const string RecommendedVersion = "13.00";

        /// <summary>
        /// Checks if ExifTool is installed and returns its version
        /// </summary>
        /// <returns>Version information and availability status</returns>
        public static ExifToolVersionInfo CheckVersion()
        {
            // Starts out as "not available", so any failure path below returns a result that reads
            // as missing.
            var result = new ExifToolVersionInfo
            {
                IsAvailable = false,
                MeetsMinimumRequirement = false
            };

            try
            {
                // Only the bare name is given, so the process is located by the system's normal
                // lookup, including PATH. If it cannot be found, Process.Start throws and the
                // catch below records the message.
                var processInfo = new ProcessStartInfo("exiftool.exe")
                {
                    Arguments = "-ver",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(processInfo))
                {
                    if (process != null)
                    {
                        // Standard error is redirected but never read. Very large error output
                        // could fill its buffer before the process exits.
                        var output = process.StandardOutput.ReadToEnd();
                        // WaitForExit comes after reading standard output to the end, so the child
                        // can never block on a full output pipe while we wait for it.
                        process.WaitForExit();

                        // A nonzero exit code or blank output leaves the tool marked unavailable
                        // without an ErrorMessage, so ToString falls back to "Not found in PATH".
                        if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                        {
                            result.IsAvailable = true;
                            result.InstalledVersion = output.Trim();
                            // Both flags use the numeric major.minor comparison: for example,
                            // "12.9" gives minor 9, which is below "12.50" with minor 50.
                            result.MeetsMinimumRequirement = CompareVersions(result.InstalledVersion, MinimumRequiredVersion) >= 0;
                            result.MeetsRecommendedVersion = CompareVersions(result.InstalledVersion, RecommendedVersion) >= 0;

                            Logger.Debug($"ExifTool version {result.InstalledVersion} found. " +
                                       $"Meets minimum: {result.MeetsMinimumRequirement}, " +
                                       $"Meets recommended: {result.MeetsRecommendedVersion}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not check ExifTool version");
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Gets a user-friendly message about ExifTool status
        /// </summary>
        public static string GetStatusMessage()
        {
            // Starts a new process on every call; nothing is cached.
            var versionInfo = CheckVersion();
            
            if (!versionInfo.IsAvailable)
            {
                return "ExifTool is not installed or not found in PATH. Please install ExifTool from https://exiftool.org/";
            }
            
            if (!versionInfo.MeetsMinimumRequirement)
            {
                return $"ExifTool version {versionInfo.InstalledVersion} is below the minimum required version {MinimumRequiredVersion}. " +
                       $"Please update ExifTool from https://exiftool.org/";
            }
            
            if (!versionInfo.MeetsRecommendedVersion)
            {
                return $"ExifTool version {versionInfo.InstalledVersion} is installed (minimum: {MinimumRequiredVersion}). " +
                       $"Consider updating to version {RecommendedVersion} or later for best results.";
            }
            
            return $"ExifTool version {versionInfo.InstalledVersion} is installed and up to date.";
        }

        /// <summary>
        /// Compares two version strings (e.g., "12.50" vs "13.00")
        /// </summary>
        /// <returns>
        /// -1 if v1 is less than v2
        /// 0 if v1 equals v2
        /// 1 if v1 is greater than v2
        /// </returns>
        private static int CompareVersions(string v1, string v2)
        {
            try
            {
                // Only the first two dot-separated parts count, so "13.00.1" is equal to "13.00".
                var parts1 = v1.Split('.');
                var parts2 = v2.Split('.');

                // With fewer than two parts, or a part that is not a number, the comparison falls
                // back to ordinal string order. That result is the sign of the difference, not
                // strictly -1, 0 or 1, which still works with the ">= 0" checks.
                if (parts1.Length < 2 || parts2.Length < 2)
                {
                    return string.Compare(v1, v2, StringComparison.Ordinal);
                }

                var major1 = int.Parse(parts1[0]);
                var minor1 = int.Parse(parts1[1]);
                var major2 = int.Parse(parts2[0]);
                var minor2 = int.Parse(parts2[1]);

                if (major1 != major2)
                {
                    return major1.CompareTo(major2);
                }

                return minor1.CompareTo(minor2);
            }
            catch
            {
                return string.Compare(v1, v2, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Throws an exception if ExifTool is not available or doesn't meet minimum version requirements
        /// </summary>
        public static void EnsureExifToolAvailable()
        {
            // Throws on the first unmet condition. Being below the recommended version only gets a
            // message from GetStatusMessage, never an exception.
            var versionInfo = CheckVersion();
            
            if (!versionInfo.IsAvailable)
            {
                throw new InvalidOperationException(
                    "ExifTool is not available. Please install ExifTool from https://exiftool.org/ and ensure it is in your system PATH.");
            }

            if (!versionInfo.MeetsMinimumRequirement)
            {
                throw new InvalidOperationException(
                    $"ExifTool version {versionInfo.InstalledVersion} is below the minimum required version {MinimumRequiredVersion}. " +
                    $"Please update ExifTool from https://exiftool.org/");
            }

            Logger.Info($"ExifTool version {versionInfo.InstalledVersion} is available and ready for use");
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Information about ExifTool version and availability
    /// </summary>
    public class ExifToolVersionInfo
    {
        /// <summary>
        /// Whether ExifTool is available in the system
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// The installed ExifTool version (e.g., "12.70")
        /// </summary>
        public string InstalledVersion { get; set; } = null!;

        /// <summary>
        /// Whether the installed version meets the minimum requirement
        /// </summary>
        public bool MeetsMinimumRequirement { get; set; }

        /// <summary>
        /// Whether the installed version meets the recommended version
        /// </summary>
        public bool MeetsRecommendedVersion { get; set; }

        /// <summary>
        /// Error message if version check failed
        /// </summary>
        public string ErrorMessage { get; set; } = null!;

        public override string ToString()
        {
            if (!IsAvailable)
            {
                return "ExifTool not available: " + (ErrorMessage ?? "Not found in PATH");
            }

            return $"ExifTool {InstalledVersion} - " +
                   $"Meets minimum: {MeetsMinimumRequirement}, " +
                   $"Meets recommended: {MeetsRecommendedVersion}";
        }
    }
}
