/*
 * Declares calls to write a data backup archive into a folder, to check whether an archive is
 * valid, and to restore from one.
 */
using System.Threading.Tasks;

namespace Nordetia.Core.Services.DataStore
{
    public interface IDataBackupAndRestoreService
    {
        Task CreateDataBackupArchive(string destinationFolder, string fileNamePrefix = "SolteNiaBackup");
        Task RestoreFromArchive(string archivePath);
        bool ArchiveIsValid(string archivePath);
    }
}
