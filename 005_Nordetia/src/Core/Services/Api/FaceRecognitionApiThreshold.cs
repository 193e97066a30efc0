/*
 * Holds four values read from or written to JSON under the keys min, max, threshold and dynamic,
 * each a plain field behind a property with no checks; any ordering among Min, Threshold and Max
 * is left to whoever fills them.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
namespace Nordetia.Core.Services.Api
{
    public class FaceRecognitionApiThreshold
    {
        /// <summary>
        /// Backing fields carry DebuggerBrowsable Never, so debugger variable windows show only the
        /// properties, not these fields.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float min;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float max;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float threshold;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool dynamic;

        [JsonProperty(PropertyName = "min")]
        public float Min
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.min;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.min = value;
            }
        }

        [JsonProperty(PropertyName = "max")]
        public float Max
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.max;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.max = value;
            }
        }

        /// <summary>
        /// Deserialized as a single-precision float, so a JSON number such as 0.7 is stored as the
        /// nearest float value; a missing key leaves 0.
        /// </summary>
        [JsonProperty(PropertyName = "threshold")]
        public float Threshold
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.threshold;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.threshold = value;
            }
        }

        /// <summary>
        /// A missing dynamic key leaves false, the bool default.
        /// </summary>
        [JsonProperty(PropertyName = "dynamic")]
        public bool Dynamic
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.dynamic;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.dynamic = value;
            }
        }
    }
}
