/*
 * Keeps an in-memory set of file paths that are currently locked, so a lock check is a set lookup
 * instead of file IO. Each path is stored in its adjusted form and, when Windows reports a
 * distinct 8.3 short name, in that form too, so a check using either spelling finds it. All access
 * to the set goes through one ReaderWriterLockSlim: adds and releases take the write lock, and
 * IsLocked takes the read lock. The image methods also lock or release the XMP sidecar path when
 * the image type reads sidecar XMP.
 */
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using Nordetia.Core.Imaging;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.FileProcessing;

/// <summary>
/// Used to keep a local app storage / cache of a list of locked files, instead of constantly conducting
/// expensive IO operations to check if a file is locked.
/// </summary>
public class LockedFilesList : ServiceBase, ILockedFilesList
{
  #region ===[ Native Methods ]===============================================

  /// <summary>
  /// Returns the length written, zero on failure, or, when the buffer is too small, the size it
  /// needs including the terminating null.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern uint GetShortPathName(
    string longPath,
    StringBuilder shortPath,
    uint shortPathBufferSize);

  #endregion
  #region ===[ Private Fields ]===============================================

  /// <summary>
  /// HashSet&lt;T&gt; does not support concurrent writes, so every access to lockedFiles happens
  /// under this lock.
  /// </summary>
  private ReaderWriterLockSlim readerWriterLock;
  /// <summary>
  /// Membership is by exact adjusted string, and a path added twice is stored once, so a single
  /// release clears it however many times it was added.
  /// </summary>
  private HashSet<string> lockedFiles;

  #endregion
  #region ===[ Constructor ]==================================================

  public LockedFilesList()
      : base("LockedFilesList")
  {
    readerWriterLock = new ReaderWriterLockSlim();
    lockedFiles = [];
  }

  #endregion
  #region ===[ Public Methods ]===============================================

  /// <summary>
  /// Add a locked file to the list.
  /// </summary>
  /// <param name="fileName">Name of the file.</param>
  public void AddFile(string fileName)
  {
    readerWriterLock.EnterWriteLock();
    try
    {
      AddPathWithVariants(fileName);
    }
    finally
    {
      readerWriterLock.ExitWriteLock();
    }
  }

  public void AddImageFile(Library library, NordetiaImage nordetiaImage, ImageFile imageFile)
  {
    readerWriterLock.EnterWriteLock();
    try
    {
      var filePath = imageFile.GetAbsoluteFilePath(library);
      AddPathWithVariants(filePath);

      if (nordetiaImage.Type.IsFeatureMetadataSupported(MetadataFeatures.ReadSidecarXmp))
      {
        // Also lock the XMP sidecar if one exists
        var xmpPath = IOUtilities.BuildXmpSidecarFilePath(filePath);
        AddPathWithVariants(xmpPath);
      }
    }
    finally
    {
      readerWriterLock.ExitWriteLock();
    }
  }

  /// <summary>
  /// Check if whether this file is in the locked files list or not
  /// </summary>
  /// <param name="fileName">Path to the file to check for locked status</param>
  /// <returns>Whether or not the file is locked</returns>
  public bool IsLocked(string fileName)
  {
    // The variants, including the native short-name call, are computed before the read lock is
    // taken, so writers aren't held up by them.
    var adjustedPath = PathAdapter.GetAdjustedPath(fileName);
    var rawPath = PathAdapter.StripLongPathPrefix(fileName);
    var shortPath = TryGetShortPath(fileName);

    readerWriterLock.EnterReadLock();
    try
    {
      if (lockedFiles.Contains(adjustedPath))
      {
        return true;
      }

      // This finds entries stored from a path without the long-path prefix when fileName carries
      // one.
      if (!string.IsNullOrWhiteSpace(rawPath) && lockedFiles.Contains(PathAdapter.GetAdjustedPath(rawPath)))
      {
        return true;
      }

      // This finds entries stored under the 8.3 short name, normalised the same way
      // AddPathWithVariants stores them.
      if (!string.IsNullOrWhiteSpace(shortPath) && lockedFiles.Contains(PathAdapter.GetAdjustedPath(PathAdapter.StripLongPathPrefix(shortPath))))
      {
        return true;
      }

      return false;
    }
    finally
    {
      readerWriterLock.ExitReadLock();
    }
  }

  /// <summary>
  /// Release a file from the locked files list.
  /// </summary>
  /// <param name="fileName">Name of the file.</param>
  public void ReleaseFile(string fileName)
  {
    readerWriterLock.EnterWriteLock();
    try
    {
      RemovePathWithVariants(fileName);
    }
    finally
    {
      readerWriterLock.ExitWriteLock();
    }
  }

  public void ReleaseImageFile(Library library, NordetiaImage nordetiaImage, ImageFile imageFile)
  {
    readerWriterLock.EnterWriteLock();
    try
    {
      var filePath = imageFile.GetAbsoluteFilePath(library);
      // The variants are recomputed from the current path, mirroring AddImageFile, so both the
      // adjusted path and its short name are removed.
      RemovePathWithVariants(filePath);

      if (nordetiaImage.Type.IsFeatureMetadataSupported(MetadataFeatures.ReadSidecarXmp))
      {
        // Also release the XMP sidecar if we locked one
        var xmpPath = IOUtilities.BuildXmpSidecarFilePath(filePath);
        RemovePathWithVariants(xmpPath);
      }
    }
    finally
    {
      readerWriterLock.ExitWriteLock();
    }
  }

  #endregion

  #region ===[ Private Methods ]==============================================

  private void AddPathWithVariants(string path)
  {
    if (string.IsNullOrWhiteSpace(path))
    {
      return;
    }

    var adjustedPath = PathAdapter.GetAdjustedPath(path);
    lockedFiles.Add(adjustedPath);

    var shortPath = TryGetShortPath(path);
    if (!string.IsNullOrWhiteSpace(shortPath))
    {
      // Any long-path prefix is stripped before adjusting, which is the same form IsLocked looks
      // up.
      var adjustedShortPath = PathAdapter.GetAdjustedPath(PathAdapter.StripLongPathPrefix(shortPath));
      lockedFiles.Add(adjustedShortPath);
    }
  }

  private void RemovePathWithVariants(string path)
  {
    if (string.IsNullOrWhiteSpace(path))
    {
      return;
    }

    var adjustedPath = PathAdapter.GetAdjustedPath(path);
    lockedFiles.Remove(adjustedPath);

    var shortPath = TryGetShortPath(path);
    if (!string.IsNullOrWhiteSpace(shortPath))
    {
      var adjustedShortPath = PathAdapter.GetAdjustedPath(PathAdapter.StripLongPathPrefix(shortPath));
      lockedFiles.Remove(adjustedShortPath);
    }
  }

  /// <summary>
  /// Returns a short name only when it differs from the path, ignoring case; null means there is no
  /// separate spelling worth storing.
  /// </summary>
  private string? TryGetShortPath(string path)
  {
    var rawPath = PathAdapter.StripLongPathPrefix(path);
    if (string.IsNullOrWhiteSpace(rawPath))
    {
      return null;
    }

    var shortPath = TryGetShortPathNative(rawPath);
    if (!string.IsNullOrWhiteSpace(shortPath) && !string.Equals(shortPath, rawPath, StringComparison.OrdinalIgnoreCase))
    {
      return shortPath;
    }

    // Retries with the adjusted form only when it differs from the raw one, and compares the
    // result after stripping its prefix.
    var adjustedPath = PathAdapter.GetAdjustedPath(rawPath);
    if (!string.Equals(adjustedPath, rawPath, StringComparison.Ordinal))
    {
      shortPath = TryGetShortPathNative(adjustedPath);
      if (!string.IsNullOrWhiteSpace(shortPath) &&
          !string.Equals(PathAdapter.StripLongPathPrefix(shortPath), rawPath, StringComparison.OrdinalIgnoreCase))
      {
        return shortPath;
      }
    }

    return null;
  }

  private string? TryGetShortPathNative(string path)
  {
    try
    {
      // A capacity of 260 matches MAX_PATH; a longer short name triggers the resize below.
      var shortPathBuffer = new StringBuilder(260);
      var result = GetShortPathName(path, shortPathBuffer, (uint) shortPathBuffer.Capacity);
      if (result == 0)
      {
        return null;
      }

      // A result above capacity is the size needed, so the buffer is rebuilt to that size and the
      // call is repeated once.
      if (result > shortPathBuffer.Capacity)
      {
        shortPathBuffer = new StringBuilder((int) result);
        result = GetShortPathName(path, shortPathBuffer, (uint) shortPathBuffer.Capacity);
        if (result == 0)
        {
          return null;
        }
      }

      return shortPathBuffer.ToString();
    }
    catch (Exception ex)
    {
      this.Logger.Debug(ex, $"Error getting short path for lock tracking '{path}'");
      return null;
    }
  }

  #endregion
}

/// <summary>
/// Holds a face rectangle; AreCoordsChangedEnough is true when any of the four values differs at
/// all, with no tolerance, so an X moving from 10 to 11 counts as changed.
/// </summary>
internal class FaceCoords
{
  public int FaceX { get; set; }
  public int FaceY { get; set; }
  public int FaceWidth { get; set; }
  public int FaceHeight { get; set; }

  public bool AreCoordsChangedEnough(int faceX, int faceY, int faceWidth, int faceHeight)
  {
    return FaceX != faceX || FaceY != faceY || FaceWidth != faceWidth || FaceHeight != faceHeight;
  }
}
