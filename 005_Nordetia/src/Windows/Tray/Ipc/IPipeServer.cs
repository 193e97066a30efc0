/*
 * A pipe server with Start, Stop and a payload file-path filter.
 */
namespace Nordetia.Windows.Tray.Ipc
{
    public interface IPipeServer
    {
        void Start();
        void Stop();
        string RemoveInvalidFilePathFromPipeMessage(string payload);
    }
}
