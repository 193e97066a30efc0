/*
 * Lists the files under a path as FileData entries, optionally narrowed by a search pattern and a
 * SearchOption.
 */
using System.Collections.Generic;
using System.IO;

namespace Nordetia.Core.Services.Platform
{
    public interface IDirectoryEnumeratorService
    {
        IEnumerable<FileData> EnumerateFiles(string path);
        IEnumerable<FileData> EnumerateFiles(string path, string searchPattern);
        IEnumerable<FileData> EnumerateFiles(string path, string searchPattern, SearchOption searchOption);
        /// <summary>
        /// Returns a fully built array, where the EnumerateFiles overloads return a sequence.
        /// </summary>
        FileData[] GetFiles(string path, string searchPattern, SearchOption searchOption);
    }
}
