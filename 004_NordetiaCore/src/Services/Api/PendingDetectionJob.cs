using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
	/// <summary>
	/// Tracks an image submitted for detection by its job handle; State is carried back untouched
	/// with the result.
	/// </summary>
	public class PendingDetectionJob
	{
		//
		// Summary:
		//     The NORDETIA image object associated with this request
		public NordetiaImage NordetiaImage { get; set; }

		//
		// Summary:
		//     The detection job handle for this image
		public string JobHandle { get; set; }

		//
		// Summary:
		//     A user state object that is carried through with this request
		public object State { get; set; }
	}
}
