/*
 * Declares an in-memory store of tracked suggestions, people, groups, faces, keywords and image
 * keywords. Each set is an observable immutable dictionary keyed by a long id, filled by the
 * asynchronous Initialize and reset through Reset.
 */
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;

namespace Nordetia.Core.Services.DataStore
{
    public interface INordetiaDataProviderService
    {
        /// <summary>
        /// A shared object that callers can pass to lock statements to synchronize work that spans
        /// several of these dictionaries.
        /// </summary>
        object Locker { get; }
        ObservableImmutableDictionary<long, TrackedSuggestion> Suggestions { get; }
        ObservableImmutableDictionary<long, TrackedPerson> People { get; }
        ObservableImmutableDictionary<long, TrackedPersonGroup> Groups { get; }
        ObservableImmutableDictionary<long, TrackedFace> Faces { get; }
        ObservableImmutableDictionary<long, TrackedKeyword> Keywords { get; }
        ObservableImmutableDictionary<long, TrackedNordetiaImageKeyword> ImageKeywords { get; }
        Task Initialize();
        void Reset();
    }
}
