/*
 * Holds what a map view needs to show one place: a centre coordinate, a bounding box, its span, a
 * zoom level and address parts for display. The constructor is private, so instances come only
 * from the static factories. Two factories copy a geocoding search result or a reverse-lookup
 * result, and a third wraps coordinates and an address read from image metadata. The geocoding
 * factories read the four-element BoundingBox as a latitude pair then a longitude pair and derive
 * Width and Height from it. The image factory has no box and uses a small fixed span.
 * CreateAddressFromAddress and the static Separator shape the address line used by both geocoding
 * factories.
 */
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Every property except Latitude, Longitude and Zoom has a private setter, so those values
    /// come only from the factories in this class.
    /// </summary>
    public class MapDisplayComponents
    {
        /// <summary>
        /// Single-line place text. Search results build it from address parts, reverse lookups take
        /// it from the display name, and image addresses leave it null.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string normalizedLocation;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private AddressDisplayComponents address;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double latitude;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double longitude;
        /// <summary>
        /// Box edges follow the response array order: indices 0 and 1 are latitudes, 2 and 3 are
        /// longitudes. The image factory leaves all four at 0.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double boundingBoxLat1;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double boundingBoxLat2;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double boundingBoxLon1;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double boundingBoxLon2;
        /// <summary>
        /// Set to 10 by the constructor, and no factory changes it.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int zoom;
        /// <summary>
        /// Longitude span of the area, in the same units as the coordinates. It is 0.005 when built
        /// from image metadata.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double width;
        /// <summary>
        /// Latitude span of the area. It is 0.002 when built from image metadata.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double height;
        /// <summary>
        /// Text placed between address parts by CreateAddressFromAddress and GetNormalizedLocation.
        /// </summary>
        private static readonly string Separator;
        public string NormalizedLocation
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return normalizedLocation;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                normalizedLocation = value;
            }
        }
        public AddressDisplayComponents Address
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return address;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                address = value;
            }
        }
        public double Latitude
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return latitude;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                latitude = value;
            }
        }
        public double Longitude
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return longitude;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                longitude = value;
            }
        }
        public double BoundingBoxLat1
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return boundingBoxLat1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                boundingBoxLat1 = value;
            }
        }
        public double BoundingBoxLat2
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return boundingBoxLat2;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                boundingBoxLat2 = value;
            }
        }
        public double BoundingBoxLon1
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return boundingBoxLon1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                boundingBoxLon1 = value;
            }
        }
        public double BoundingBoxLon2
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return boundingBoxLon2;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                boundingBoxLon2 = value;
            }
        }
        /// <summary>
        /// The public setter lets callers change the default of 10 after a factory has built the
        /// instance.
        /// </summary>
        public int Zoom
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return zoom;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                zoom = value;
            }
        }
        public double Width
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return width;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                width = value;
            }
        }
        public double Height
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return height;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private set {
                height = value;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private MapDisplayComponents()
		{
			// Each factory goes through this constructor, so every instance starts at zoom 10.
			Zoom = 10;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static MapDisplayComponents FromNominatimSearchResponseItem(NominatimSearchResponseItem item)
		{
			// The item, its BoundingBox (at least four entries) and its Address are all
			// dereferenced, so each must be present. Width is lon2 minus lon1 and Height is lat2
			// minus lat1. For example, a box {50.0, 50.2, 10.0, 10.5} gives Width 0.5 and Height
			// 0.2, up to floating-point rounding.
			MapDisplayComponents components = new MapDisplayComponents()
			{
				Latitude = item.Latitude,
				Longitude = item.Longitude,
				BoundingBoxLat1 = item.BoundingBox[0],
				BoundingBoxLat2 = item.BoundingBox[1],
				BoundingBoxLon1 = item.BoundingBox[2],
				BoundingBoxLon2 = item.BoundingBox[3],
				NormalizedLocation = GetNormalizedLocation(item),
				Address = new AddressDisplayComponents()
				{
					City = item.Address.CoalescedCityName,
					AddressLine = CreateAddressFromAddress(item.Address),
					Country = item.Address.Country,
					Region = item.Address.State
				},
				Width = item.BoundingBox[3] - item.BoundingBox[2],
				Height = item.BoundingBox[1] - item.BoundingBox[0]
			};
			return components;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string GetNormalizedLocation(NominatimSearchResponseItem item)
		{
			// Joins, in order, the address line, the city from CoalescedCityName, the state and
			// the country through StringUtilities.JoinIgnoreEmpty with Separator.
			string location = StringUtilities.JoinIgnoreEmpty(Separator, CreateAddressFromAddress(item.Address), item.Address.CoalescedCityName, item.Address.State, item.Address.Country);
			return location;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static MapDisplayComponents FromNominatimReverseLookupResponse(NominatimReverseLookupResponse item)
		{
			// Same mapping as the search factory, except NormalizedLocation takes the response's
			// DisplayName instead of being rebuilt from address parts.
			MapDisplayComponents components = new MapDisplayComponents()
			{
				Latitude = item.Latitude,
				Longitude = item.Longitude,
				BoundingBoxLat1 = item.BoundingBox[0],
				BoundingBoxLat2 = item.BoundingBox[1],
				BoundingBoxLon1 = item.BoundingBox[2],
				BoundingBoxLon2 = item.BoundingBox[3],
				NormalizedLocation = item.DisplayName,
				Address = new AddressDisplayComponents()
				{
					City = item.Address.CoalescedCityName,
					AddressLine = CreateAddressFromAddress(item.Address),
					Country = item.Address.Country,
					Region = item.Address.State
				},
				Width = item.BoundingBox[3] - item.BoundingBox[2],
				Height = item.BoundingBox[1] - item.BoundingBox[0]
			};
			return components;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static MapDisplayComponents FromImageAddressAndCoordinates(double latitude, double longitude, Nordetia.Core.Imaging.Metadata.Address address)
		{
			// With no box available, the BoundingBox properties stay 0, NormalizedLocation stays
			// null, and Width and Height are set to a fixed 0.005 and 0.002. The address fields
			// are copied one to one, so address must not be null.
			MapDisplayComponents components = new MapDisplayComponents()
			{
				Latitude = latitude,
				Longitude = longitude,
				Address = new AddressDisplayComponents()
				{
					City = address.City,
					AddressLine = address.AddressLine,
					Country = address.Country,
					Region = address.Region
				},
				Width = 0.005,
				Height = 0.002
			};
			return components;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string CreateAddressFromAddress(NominatimAddress address)
		{
			// Builds the house number, then a space, then each non-empty building, theme park,
			// attraction and zoo name followed by Separator, then the road. For example,
			// HouseNumber "12", Building "Hall" and Road "Main St" give "12 Hall, Main St". With
			// no house number, the line starts with that space, as in " Main St".
			string addressLine = (string.IsNullOrEmpty(address.HouseNumber)? string.Empty : address.HouseNumber) + " " + (string.IsNullOrEmpty(address.Building)? string.Empty : address.Building + Separator)
				+ (string.IsNullOrEmpty(address.ThemePark)? string.Empty : address.ThemePark + Separator) + (string.IsNullOrEmpty(address.Attraction) ? string.Empty : address.Attraction + Separator)
				+ (string.IsNullOrEmpty(address.Zoo) ? string.Empty : address.Zoo + Separator) + address.Road;
			return addressLine;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static MapDisplayComponents()
		{
			// Runs once before the type is first used, so Separator is set before any factory or
			// GetNormalizedLocation reads it.
			Separator = ", ";
		}
    }
}
