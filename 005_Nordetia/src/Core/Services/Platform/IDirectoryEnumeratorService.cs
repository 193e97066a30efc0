/*
 * Lists files under a path as FileData, either as an IEnumerable or as an array, with an optional
 * search pattern and a SearchOption choosing top-level or recursive search.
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
        FileData[] GetFiles(string path, string searchPattern, SearchOption searchOption);
    }
}
