namespace Nordetia.Core.Services.FileProcessing;

/// <summary>
/// Tells user-facing metadata text (title, description, author, copyright, location and address)
/// that is really binary data read as a string, such as camera MakerNotes, from plain text.
/// </summary>
public static class UserMetadataText
{
  /// <summary>
  /// True when the text holds a NUL, a replacement character (U+FFFD) or any other control
  /// character than tab, carriage return and line feed. Null or empty text is plausible.
  /// </summary>
  public static bool HasImplausibleBinaryText(string text)
  {
    if (string.IsNullOrEmpty(text))
    {
      return false;
    }

    foreach (var c in text)
    {
      if (c == '\uFFFD')
      {
        return true;
      }

      if (char.IsControl(c) && c != '\t' && c != '\r' && c != '\n')
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Returns null for implausible text, otherwise the text unchanged.
  /// </summary>
  public static string NullIfImplausible(string text)
  {
    return HasImplausibleBinaryText(text) ? null : text;
  }
}
