/*
 * Holds fixed application-wide values: the default face thumbnail size, the endpoints of the local
 * face detection and recognition services, and the web pages the application links to.
 */
using System.Drawing;

namespace Nordetia.Core
{
    public class AppSettings
    {
        /// <summary>
        /// Width 120 by height 150, so default thumbnails are taller than wide.
        /// </summary>
        public static readonly Size DEFAULT_FACE_THUMBNAIL_SIZE = new Size(120, 150);
        /// <summary>
        /// Both face services run on the local machine, each on its own port.
        /// </summary>
        public const string FACE_DETECTION_API_URL = "http://127.0.0.1:8812";
        public const string FACE_RECOGNITION_API_URL = "http://127.0.0.1:8813";
        public const string SOLTENIA_PLANS_URL = "https://vendor.example/plans";
        public const string USER_GUIDE_URL = "https://s3.amazonaws.com/software.vendor.example/UserGuide-latest.pdf";
        public const string RELEASE_NOTES_URL = "https://vendor.example/release-notes/";
        public const string STRIPE_CUSTOMER_PORTAL = "https://billing.stripe.com/p/login/YOUR_PORTAL_ID";
    }
}
