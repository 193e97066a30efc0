/*
 * Fixed status strings for results passed over the IPC layer: "OK" for success and a distinct text
 * code for each failure kind.
 */
namespace Nordetia.Windows.Ipc;

public static class ErrorCodes
{
    public const string S_OK = "OK";

    public const string E_NOT_RUNNING = "NORDETIA_NOT_RUNNING";
    
    public const string E_INVALID_LIBRARY = "INVALID_LIBRARY";
    
    public const string E_NOT_FOUND = "NOT_FOUND";
    
    public const string E_INVALID_MESSAGE = "INVALID_MESSAGE";

    public const string E_INSUFFICIENT_PRIVILEDGE = "INSUFFICIENT_PRIVILEDGE";
}
