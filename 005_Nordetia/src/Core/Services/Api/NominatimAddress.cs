/*
 * Maps an address object whose fields arrive under snake_case JSON keys, such as house_number and
 * country_code, onto string properties, and adds one read-only property that joins some locality
 * fields. Each property only reads or writes its own backing field; none checks, trims or parses
 * its value. Every mapped property ignores nulls, so serializing omits unset fields and
 * deserializing leaves absent or null keys as null. CoalescedCityName is not stored: it is rebuilt
 * from Suburb, Town and City on every read and never appears in JSON.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Nordetia.Core.Utility;
namespace Nordetia.Core.Services.Api
{
    public class NominatimAddress
    {
        /// <summary>
        /// Every backing field starts as null and stays null until its setter or the JSON reader
        /// assigns it; DebuggerBrowsable Never hides these fields from debugger windows so the
        /// properties are shown instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string houseNumber;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string road;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string neighbourhood;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string cityDistrict;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string suburb;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string city;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string town;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string state;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string postalCode;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string country;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string countryCode;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string themePark;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string attraction;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string building;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string zoo;

        /// <summary>
        /// NullValueHandling.Ignore: when writing, a null HouseNumber produces no house_number key
        /// at all rather than house_number: null; when reading, a null token is skipped and the
        /// field keeps its current value.
        /// </summary>
        [JsonProperty(PropertyName = "house_number", NullValueHandling = NullValueHandling.Ignore)]
        public string HouseNumber
        {
            // NoInlining keeps each accessor a real method call instead of letting the JIT fold it
            // into the caller; the same attribute is on every accessor in these files.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.houseNumber;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.houseNumber = value;
            }
        }

        [JsonProperty(PropertyName = "road", NullValueHandling = NullValueHandling.Ignore)]
        public string Road
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.road;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.road = value;
            }
        }

        /// <summary>
        /// The JSON key uses the spelling neighbourhood; a key spelled neighborhood would not bind
        /// here.
        /// </summary>
        [JsonProperty(PropertyName = "neighbourhood", NullValueHandling = NullValueHandling.Ignore)]
        public string Neighbourhood
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.neighbourhood;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.neighbourhood = value;
            }
        }

        /// <summary>
        /// Bound to city_district; Newtonsoft matches keys ignoring case but not underscores, so
        /// cityDistrict in the JSON would not bind.
        /// </summary>
        [JsonProperty(PropertyName = "city_district", NullValueHandling = NullValueHandling.Ignore)]
        public string CityDistrict
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.cityDistrict;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.cityDistrict = value;
            }
        }

        [JsonProperty(PropertyName = "suburb", NullValueHandling = NullValueHandling.Ignore)]
        public string Suburb
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.suburb;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.suburb = value;
            }
        }

        /// <summary>
        /// City and Town are kept apart as read; only CoalescedCityName combines them.
        /// </summary>
        [JsonProperty(PropertyName = "city", NullValueHandling = NullValueHandling.Ignore)]
        public string City
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.city;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.city = value;
            }
        }

        [JsonProperty(PropertyName = "town", NullValueHandling = NullValueHandling.Ignore)]
        public string Town
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.town;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.town = value;
            }
        }

        [JsonProperty(PropertyName = "state", NullValueHandling = NullValueHandling.Ignore)]
        public string State
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.state;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.state = value;
            }
        }

        /// <summary>
        /// The JSON key is postcode while the property is PostalCode, so code searching for either
        /// name needs to know the other.
        /// </summary>
        [JsonProperty(PropertyName = "postcode", NullValueHandling = NullValueHandling.Ignore)]
        public string PostalCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.postalCode;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.postalCode = value;
            }
        }

        [JsonProperty(PropertyName = "country", NullValueHandling = NullValueHandling.Ignore)]
        public string Country
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.country;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.country = value;
            }
        }

        /// <summary>
        /// Stored exactly as received; no case change or length check is applied to the code.
        /// </summary>
        [JsonProperty(PropertyName = "country_code", NullValueHandling = NullValueHandling.Ignore)]
        public string CountryCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.countryCode;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.countryCode = value;
            }
        }

        /// <summary>
        /// ThemePark, Attraction, Building and Zoo are mapped the same way but play no part in
        /// CoalescedCityName.
        /// </summary>
        [JsonProperty(PropertyName = "theme_park", NullValueHandling = NullValueHandling.Ignore)]
        public string ThemePark
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.themePark;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.themePark = value;
            }
        }

        [JsonProperty(PropertyName = "attraction", NullValueHandling = NullValueHandling.Ignore)]
        public string Attraction
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.attraction;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.attraction = value;
            }
        }

        [JsonProperty(PropertyName = "building", NullValueHandling = NullValueHandling.Ignore)]
        public string Building
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.building;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.building = value;
            }
        }

        [JsonProperty(PropertyName = "zoo", NullValueHandling = NullValueHandling.Ignore)]
        public string Zoo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.zoo;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.zoo = value;
            }
        }

        /// <summary>
        /// JsonIgnore keeps this computed value out of both writing and reading, so it is never
        /// sent and a matching key in input is not bound to it; it has no setter.
        /// </summary>
        [JsonIgnore]
        public string CoalescedCityName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Arguments go to StringUtilities.JoinIgnoreEmpty with the separator ", " in the
                // order Suburb, Town, City; the value is recomputed on each read, so it reflects
                // later changes to those three properties, while Neighbourhood, CityDistrict and
                // State are not part of it.
                return StringUtilities.JoinIgnoreEmpty(", ", Suburb, Town, City);
            }
        }
    }
}
