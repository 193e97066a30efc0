/*
 * Maps an internal JSON body carrying a user name and three optional string arrays under the keys
 * user, faces, suspects and subjects; each property stores or returns its array reference
 * directly, with no copy, length check or cross-check between the arrays.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace FaceRecognitionModels
{
    internal class FaceRecognitionRequest
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string userName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] faces;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] suspects;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] subjects;

        /// <summary>
        /// No NullValueHandling on user, so the key is always written, with null when unset.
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
        /// Null arrays are dropped from output, while an empty array is written as []; a caller who
        /// wants a key omitted must leave it null rather than assign an empty array.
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

        /// <summary>
        /// Suspects and Subjects follow the same null rule as Faces; any relation between their
        /// contents is left to the code that fills them.
        /// </summary>
        [JsonProperty(PropertyName = "suspects", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Suspects
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.suspects;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.suspects = value;
            }
        }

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
    }
}
