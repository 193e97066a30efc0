/*
 * Describes an internal JSON body with a user name, an optional array of face strings and an
 * optional subject, mapped to the keys user, faces and subject.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace FaceEnrollmentModels
{
    internal class FaceEnrollment
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string userName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] faces;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string subject;

        /// <summary>
        /// The user key has no NullValueHandling, so it is always written, as null when unset.
        /// </summary>
        [JsonProperty(PropertyName = "user")]
        public string UserName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.userName;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.userName = value;
            }
        }

        /// <summary>
        /// A null Faces or Subject omits its key when serializing; the array is stored by
        /// reference, so changing its elements after assignment changes what is later serialized.
        /// </summary>
        [JsonProperty(PropertyName = "faces", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Faces
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.faces;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.faces = value;
            }
        }

        [JsonProperty(PropertyName = "subject", NullValueHandling = NullValueHandling.Ignore)]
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
