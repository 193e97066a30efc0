using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nordetia.Licensing.Trial;

namespace LicenseFileStore
{
    /// <summary>
    /// Holds the licence file last loaded and tells what it grants. A licence file is a JSON
    /// document: "properties" (the licence's named values), an optional "trial" block
    /// ({"kind": "Trial_Days" | "Runtime_Minutes", "limit": n, "started": "yyyy-MM-dd"}) and a
    /// "signature" (base64 RSA/SHA-256 over the compact JSON of "properties" followed by "trial").
    /// A licence counts as valid only when that signature verifies against the publisher's public
    /// key. These sources carry no such key, so no file verifies and every licence reads as not
    /// valid: the licence manager then reports LicenseType.None.
    /// </summary>
    internal static class LicenseFileStore
    {
        /// <summary>
        /// The publisher's RSA public key (XML form). Not part of these sources.
        /// </summary>
        private static readonly string PublisherPublicKeyXml = null;

        private static readonly object sync = new object();
        private static Dictionary<string, object> licenseProperties = new Dictionary<string, object>();
        private static bool licenseValid;
        private static bool isTrial;
        private static TrialLimitKind trialLimitKind = TrialLimitKind.Trial_Days;
        private static int trialLimit;
        private static DateTime? trialStarted;

        /// <summary>
        /// The loaded licence's named values; empty when nothing is loaded or the file could not
        /// be read. Never null.
        /// </summary>
        public static Dictionary<string, object> GetLicenseProperties()
        {
            lock (sync)
            {
                return licenseProperties;
            }
        }

        public static bool IsLicenseValid()
        {
            lock (sync)
            {
                return licenseValid;
            }
        }

        public static bool IsTrial()
        {
            lock (sync)
            {
                return isTrial;
            }
        }

        public static TrialLimitKind GetTrialLimitKind()
        {
            lock (sync)
            {
                return trialLimitKind;
            }
        }

        /// <summary>
        /// The trial's length in days (0 without a day-limited trial).
        /// </summary>
        public static int GetTrialDaysTotal()
        {
            lock (sync)
            {
                return isTrial && trialLimitKind == TrialLimitKind.Trial_Days ? trialLimit : 0;
            }
        }

        /// <summary>
        /// Whole days since the trial started, never negative (0 without a day-limited trial).
        /// </summary>
        public static int GetTrialDaysUsed()
        {
            lock (sync)
            {
                if (!isTrial || trialLimitKind != TrialLimitKind.Trial_Days || trialStarted == null)
                {
                    return 0;
                }
                return Math.Max(0, (int)(DateTime.Today - trialStarted.Value.Date).TotalDays);
            }
        }

        public static void LoadFromFile(string path)
        {
            LoadFromBytes(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Replaces the loaded licence. Content that cannot be read leaves an empty, not valid
        /// licence loaded.
        /// </summary>
        public static void LoadFromBytes(byte[] content)
        {
            var properties = new Dictionary<string, object>();
            bool valid = false;
            bool trial = false;
            TrialLimitKind kind = TrialLimitKind.Trial_Days;
            int limit = 0;
            DateTime? started = null;

            try
            {
                JObject document = JObject.Parse(Encoding.UTF8.GetString(content ?? new byte[0]));
                JObject propertiesToken = document["properties"] as JObject;
                JObject trialToken = document["trial"] as JObject;

                if (propertiesToken != null)
                {
                    foreach (JProperty property in propertiesToken.Properties())
                    {
                        properties[property.Name] = property.Value is JValue value ? value.Value : property.Value.ToString(Formatting.None);
                    }
                }
                if (trialToken != null)
                {
                    trial = true;
                    Enum.TryParse((string)trialToken["kind"], out kind);
                    limit = (int?)trialToken["limit"] ?? 0;
                    if (DateTime.TryParse((string)trialToken["started"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime startedOn))
                    {
                        started = startedOn;
                    }
                }

                string signedText = (propertiesToken?.ToString(Formatting.None) ?? string.Empty) + (trialToken?.ToString(Formatting.None) ?? string.Empty);
                valid = VerifySignature(Encoding.UTF8.GetBytes(signedText), (string)document["signature"]);
            }
            catch (JsonException)
            {
                properties.Clear();
                trial = false;
            }

            lock (sync)
            {
                licenseProperties = properties;
                licenseValid = valid;
                isTrial = trial;
                trialLimitKind = kind;
                trialLimit = limit;
                trialStarted = started;
            }
        }

        private static bool VerifySignature(byte[] signedContent, string signatureBase64)
        {
            if (string.IsNullOrEmpty(PublisherPublicKeyXml) || string.IsNullOrEmpty(signatureBase64))
            {
                return false;
            }
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(PublisherPublicKeyXml);
                    return rsa.VerifyData(signedContent, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
