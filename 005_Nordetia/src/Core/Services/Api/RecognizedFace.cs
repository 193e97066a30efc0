/*
 * Maps one entry of a face recognition result with four string fields under the JSON keys face,
 * cluster, suspect and subject, each a plain field behind a property.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
namespace Nordetia.Core.Services.Api
{
    public class RecognizedFace
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string faceId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string cluster;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string suspect;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string subject;

        /// <summary>
        /// The property is FaceId but the JSON key is face, so the two names differ between
        /// payloads and code.
        /// </summary>
        [JsonProperty(PropertyName = "face")]
        public string FaceId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.faceId;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.faceId = value;
            }
        }

        /// <summary>
        /// Unlike the address type, no property here sets NullValueHandling, so serializing writes
        /// a null field as an explicit key with null, and a null token in input sets the field to
        /// null.
        /// </summary>
        [JsonProperty(PropertyName = "cluster")]
        public string Cluster
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.cluster;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.cluster = value;
            }
        }

        /// <summary>
        /// All four values are opaque strings to this class; no parsing or format check is applied.
        /// </summary>
        [JsonProperty(PropertyName = "suspect")]
        public string Suspect
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.suspect;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.suspect = value;
            }
        }

        [JsonProperty(PropertyName = "subject")]
        public string Subject
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.subject;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.subject = value;
            }
        }
    }
}
