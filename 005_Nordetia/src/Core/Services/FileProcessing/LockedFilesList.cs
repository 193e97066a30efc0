/*
 * Keeps a set of file paths that are marked as in use, guarded by a reader/writer lock so several
 * threads can share it. AddFile and AddImageFile put paths in the set, IsLocked checks for a path,
 * and ReleaseFile and ReleaseImageFile take paths out. The image variants work from an absolute
 * path built from the library. They also mark or clear the XMP sidecar path when the image type
 * supports reading sidecar XMP. There is no reference count, so one release clears a path no
 * matter how many times it was added.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Nordetia.Repository.Models;
using Nordetia.Core.Imaging;
using Nordetia.Core;
using System;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    ///     Provides a thread-safe list of files that are currently locked for processing.
    /// </summary>
    public class LockedFilesList : ServiceBase, ILockedFilesList
    {
        /// <summary>
        ///     A reader/writer lock that protects the underlying list of locked files.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        ///     Contains the list of files that are currently locked.
        /// </summary>
        private HashSet<string> _lockedFiles = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddFile(string fileName)
        {
            // Writes need the exclusive lock because HashSet is not safe for concurrent changes.
            // The lock is non-recursive by default, so calling another method of this class while
            // holding it throws.
            _lock.EnterWriteLock();

            try
            {
                // A path added twice is stored once. Matching is ordinal and case-sensitive, so
                // the same file written with different casing counts as two entries.
                if (!_lockedFiles.Contains(fileName))
                    _lockedFiles.Add(fileName);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddImageFile(
            Library library,
            NordetiaImage nordetiaImage,
            ImageFile imageFile)
        {

            _lock.EnterWriteLock();

            try
            {
                // If an exception occurs after the main path is added, that path stays in the set,
                // while the finally block still releases the lock.
                var absoluteFilePath = imageFile.GetAbsoluteFilePath(library);
                if (!_lockedFiles.Contains(absoluteFilePath))
                    _lockedFiles.Add(absoluteFilePath);

                // Release only removes the sidecar path if this check gives the same result there,
                // so adding and releasing must see the same image type.
                if (nordetiaImage.Type.IsFeatureMetadataSupported(
                    MetadataFeatures.ReadSidecarXmp))
                {
                    var xmpSidecarFilePathAbsolute =
                        IOUtilities.BuildXmpSidecarFilePath(absoluteFilePath);
                    if (!_lockedFiles.Contains(xmpSidecarFilePathAbsolute))
                        _lockedFiles.Add(xmpSidecarFilePathAbsolute);
                }
            }

            finally
            {
                _lock.ExitWriteLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsLocked(string fileName)
        {
            // Several readers may hold this lock at once. The answer can be out of date as soon as
            // the lock is released.
            _lock.EnterReadLock();

            try
            {
                return _lockedFiles.Contains(fileName);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseFile(string fileName)
        {
            _lock.EnterWriteLock();

            try
            {
                if (_lockedFiles.Contains(fileName))
                {
                    _lockedFiles.Remove(fileName);
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseImageFile(
            Library library,
            NordetiaImage nordetiaImage,
            ImageFile imageFile)
        {
            _lock.EnterWriteLock();

            try
            {
                // The path must be rebuilt exactly as in AddImageFile, otherwise the entry is not
                // found and stays locked.
                var absoluteFilePath = imageFile.GetAbsoluteFilePath(library);
                if (_lockedFiles.Contains(absoluteFilePath))
                {
                    _lockedFiles.Remove(absoluteFilePath);
                }

                if (nordetiaImage.Type.IsFeatureMetadataSupported(
                    MetadataFeatures.ReadSidecarXmp))
                {
                    var xmpSidecarFilePathAbsolute =
                        IOUtilities.BuildXmpSidecarFilePath(absoluteFilePath);
                    if (_lockedFiles.Contains(xmpSidecarFilePathAbsolute))
                    {
                        _lockedFiles.Remove(xmpSidecarFilePathAbsolute);
                    }
                }
            }

            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
