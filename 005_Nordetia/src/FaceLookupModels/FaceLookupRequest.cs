/*
 * Maps an internal JSON body with keys user, subjects and subject: a user name, an optional string
 * array and an optional single string, all set and read without checks.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace FaceLookupModels
{
    internal class FaceLookupRequest
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string userName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] subjects;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string subject;

        /// <summary>
        /// UserName has no NullValueHandling, so user is always present in output, written as null
        /// when unset.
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
        /// Subjects and Subject are independent fields; setting one does not clear or fill the
        /// other, and a null one is left out of the JSON, while an empty array is not null and is
        /// written as [].
        /// </summary>
        [JsonProperty(PropertyName = "subjects", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Subjects
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.subjects;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.subjects = value;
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
