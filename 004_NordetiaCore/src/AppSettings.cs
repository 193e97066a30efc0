/*
 * Holds fixed endpoints for two local face services, external help and billing pages, and the
 * default face thumbnail size shared across the app.
 */
using System.Drawing;

namespace Nordetia.Core
{
    public class AppSettings
    {
        public const string FACE_DETECTION_API_URL = "http://127.0.0.1:8812";
        public const string FACE_RECOGNITION_API_URL = "http://127.0.0.1:8813";
        public const string SOLTENIA_PLANS_URL = "https://photoapp.example/plans";
        public const string USER_GUIDE_URL = "https://userguide.photoapp.example/index.html";
        public const string RELEASE_NOTES_URL = "https://photoapp.example/release-notes/";
        public const string STRIPE_CUSTOMER_PORTAL = "https://billing.stripe.com/p/login/YOUR_PORTAL_ID";

        /// <summary>
        /// 120 wide by 150 tall; static readonly rather than const because Size is a struct.
        /// </summary>
        public static readonly Size DEFAULT_FACE_THUMBNAIL_SIZE = new Size(120, 150);
    }

}
