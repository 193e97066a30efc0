using System.IO;

namespace Nordetia.Core.Services.Import;

/// <summary>
/// File names shared by the Jalrolia export and import. The export XML is written where
/// <see cref="JalroliaImportProvider"/> opens it: library.xml in the library's Jalrolia data folder.
/// </summary>
public static class Constants
{
  public static readonly string XML_DATA_FILE = Path.Combine(JalroliaImportProvider.JALROLIA_DATA_PATH, "library.xml");
}
