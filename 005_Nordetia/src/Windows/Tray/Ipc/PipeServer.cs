using MvvmCross.Base;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using PipeHandlers.Base;
using Nordetia.Core;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Windows.Ipc;

namespace Nordetia.Windows.Tray.Ipc;

/// <summary>
/// Serves one client at a time over a single named pipe instance and answers each message with
/// exactly one reply.
/// </summary>
public class PipeServer : MvxMainThreadDispatchingObject, IPipeServer
{
    private static readonly ILogger Logger;

    private readonly ILibraryService _libraryService;

    private readonly IJobQueue _jobQueue;

    private CancellationTokenSource _cancellationTokenSource;

    private Thread _serverThread;

    private NamedPipeServerStream _pipeServer;

    private bool _isRunning;

    private bool _stopRequested;

    public PipeServer(ILibraryService libraryService, IJobQueue jobQueue)
    {
        _libraryService = libraryService;
        _jobQueue = jobQueue;
    }

    public void Start()
    {
        Logger.Debug("Starting `PipeServer` ...");
        // This is cleared even when already running, so a Start that follows a Stop cancels the
        // pending stop.
        _stopRequested = false;
        if (_isRunning)
        {
            return;
        }
        _cancellationTokenSource = new CancellationTokenSource();
        _serverThread = new Thread(RunServer);
        _serverThread.Name = "Thumbnail Media Services Pipe Server Thread";
        _serverThread.IsBackground = true;
        _serverThread.Start();
        _isRunning = true;
    }

    public void Stop()
    {
        Logger.Debug("Stopping `PipeServer` ...");
        if (!_isRunning)
        {
            return;
        }
        _stopRequested = true;
        _cancellationTokenSource.Cancel();
        // Waits only 10 ms for the loop to see the cancellation before aborting the thread.
        if (!_serverThread.Join(10))
        {
            try
            {
                Logger.Info("Thread did not close in time. Aborting ...");
                _serverThread.Abort();
            }
            catch (ThreadAbortException)
            {
            }
        }
        _isRunning = false;
    }

    private async Task ProcessIpcQueueAsync()
    {
        Logger.Debug("Opening Pipe Server `ProcessIPCQueue` ...");
        try
        {
            // With a maximum of one instance, a second client must wait until Disconnect frees the
            // pipe.
            _pipeServer = new NamedPipeServerStream(PipeMessage.NAMED_PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            while (true)
            {
                try
                {
                    await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                    // A connection that arrives after Stop was requested ends the loop without
                    // being served.
                    if (_stopRequested)
                    {
                        Logger.Info("Breaking out of `ProcessIPCQueue()` loop ...");
                        break;
                    }
                    MessageBroker messageBroker = new MessageBroker(_pipeServer);
                    PipeMessage pipeMessage = messageBroker.WaitForMessage();
                    if (pipeMessage != null)
                    {
                        try
                        {
                            PipeMessage response = ProcessMessage(pipeMessage);
                            // If the handler throws, the client still gets an E_INVALID_MESSAGE
                            // reply instead of a hang.
                            messageBroker.WriteMessage(response);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "error handling message");
                            messageBroker.WriteMessage(PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, Nordetia.Windows.Ipc.ErrorCodes.E_INVALID_MESSAGE));
                        }
                    }
                    // Disconnecting lets the same server stream accept the next client on the next
                    // pass.
                    _pipeServer.Disconnect();
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn("`NamedPipeServerStream.WaitForConnectionAsync(...) task canceled");
                    // Cancellation from Stop is the normal way out of the loop, and the pipe is
                    // then closed below.
                    break;
                }
                catch (ThreadAbortException)
                {
                    // This catch does not break, so the loop keeps running after an abort is
                    // caught here.
                    Logger.Warn("`TaskThread` caught `ThreadAbortException` ...");
                }
                catch (Exception e2)
                {
                    Logger.Error(e2, "Caught error in try-loop");
                    // A malformed message throws before Disconnect above; the pipe is freed here so
                    // the next client can connect.
                    if (_pipeServer.IsConnected) _pipeServer.Disconnect();
                }
            }
        }
        catch (ThreadAbortException)
        {
        }
        catch (Exception e3)
        {
            Logger.Error(e3, "Caught error in `Try` block of `ProcessIPCQueue()`");
        }
        try
        {
            // Cleanup errors are swallowed so the loop can always log that it finished.
            _pipeServer.Close();
            _pipeServer.Dispose();
            _pipeServer = null;
        }
        catch
        {
        }
        Logger.Debug("Closed pipe server `ProcessIPCQueue`");
    }

    public string RemoveInvalidFilePathFromPipeMessage(string payload)
    {
        // Returns the paths from a '|'-delimited payload that pass the checks, joined by '|'
        // again. It returns an empty string if the first path's directory has an invalid path
        // character.
        string result = string.Empty;
        string[] paths = payload.Split(new char[] { '|' });
        // Only the first path's directory is checked for invalid path characters. The other paths
        // have only their file names checked.
        string segment = Path.GetDirectoryName(paths[0]);
        for (int i = 0; i < segment.Length; i++)
        {
            char character = segment[i];
            if (Path.GetInvalidPathChars().Contains(character))
            {
                return result;
            }
        }
        for (int j = 0; j < paths.Length; j++)
        {
            bool hasInvalidChar = false;
            segment = Path.GetFileName(paths[j]);
            for (int i = 0; i < segment.Length; i++)
            {
                char fileNameCharacter = segment[i];
                if (Path.GetInvalidFileNameChars().Contains(fileNameCharacter))
                {
                    hasInvalidChar = true;
                    break;
                }
            }
            if (!hasInvalidChar)
            {
                // Each kept path is followed by '|', and the trailing one is trimmed on return.
                // For "a.jpg|b?.jpg" the result is "a.jpg".
                result = result + paths[j] + "|";
            }
        }
        return result.TrimEnd(new char[] { '|' });
    }

    private void WriteToPipe(PipeMessage message)
    {
        byte[] bytes = System.Text.Encoding.Default.GetBytes(message.ToString());
        _pipeServer.Write(bytes, 0, bytes.Length);
    }

    private PipeMessage ProcessMessage(PipeMessage message)
    {
        Logger.Debug("Processing `{message}` ...", message.MessageType);
        PipeHandlerBase handler = null;
        switch (message.MessageType)
        {
            case PipeMessage.MSG_ID_LIBRARY_QUERY:
                handler = new LibraryCheckIpc.LibraryExistsHandler();
                break;
            case PipeMessage.MSG_ID_SCAN_IMG:
                handler = new FileScanHandlers.FileScanPipeHandler();
                break;
            case PipeMessage.MSG_ID_WRITE_METADATA:
                handler = new PipeHandlers.MetadataRefresh.MetadataRefreshPipeHandler();
                break;
            case PipeMessage.MSG_ID_HELLO:
                // This command has no handler: it only tells the sender that the tray is running.
                Logger.Info("Received `{message}` ...", message.MessageType);
                return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, Nordetia.Windows.Ipc.ErrorCodes.S_OK);
            case PipeMessage.MSG_ID_VIEW_PHOTO:
                handler = new PhotoViewerIpc.PhotoViewerHandler();
                break;
            case PipeMessage.MSG_ID_BATCH_TAG:
                handler = new PipeHandlers.ImageListHandler();
                break;
            case PipeMessage.MSG_ID_SCAN_FOLDER:
                handler = new FolderScanHandlers.FolderScanPipeHandler();
                break;
            case PipeMessage.MSG_ID_MANAGE_LIBS:
                handler = new PipeHandlers.SettingsNavigation.SettingsNavigationPipeHandler();
                break;
            case PipeMessage.MSG_ID_SEARCH_FOLDER:
                handler = new PipeHandlers.SearchNavigation.SearchNavigationPipeHandler();
                break;
            case PipeMessage.MSG_ID_FEATURE_SUPPORT_QUERY:
                handler = new PipeHandlers.FolderHandler();
                break;
            case PipeMessage.MSG_ID_FORCE_SCAN_FOLDER:
                handler = new PipeHandlers.FolderScan.FolderScanPipeHandler();
                break;
            case PipeMessage.MSG_ID_WRITE_METADATA_FOLDER:
                handler = new PipeHandlers.FolderMetadata.FolderMetadataPipeHandler();
                break;
            default:
                Logger.Error("Unsupported IPC message `{message}`", message.MessageType);
                return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, Nordetia.Windows.Ipc.ErrorCodes.E_INVALID_MESSAGE);
        }
        // The handler is chosen only by MessageType, and a new instance is created for every
        // message.
        return handler.HandleMessage(message);
    }

    static PipeServer()
    {
        Logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Async void so it can be a Thread start routine. The thread ends at the first await, and the
    /// loop continues on pool threads.
    /// </summary>
    private async void RunServer()
    {
        await ProcessIpcQueueAsync();
    }
}
