using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// The application that runs as the only instance: later launches hand their command-line
    /// arguments to it.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Keeps one instance of the application per user. The first instance owns a named mutex and
    /// listens on a named pipe; a later launch finds the mutex taken, writes its arguments to the
    /// pipe and is told to exit. The first instance passes them to
    /// <see cref="ISingleInstanceApp.SignalExternalCommandLineArgs"/> on its UI thread.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string Delimiter = ":";
        private const string ChannelNameSuffix = "SingleInstanceChannel";

        /// <summary>
        /// How long a later launch waits for the first instance to open its end of the pipe.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 5000;

        private static Mutex singleInstanceMutex;
        private static string channelName;
        private static CancellationTokenSource listenerCancellation;
        private static Thread listenerThread;

        /// <summary>
        /// The arguments of this launch, without the program path.
        /// </summary>
        public static IList<string> CommandLineArgs { get; private set; }

        /// <summary>
        /// True for the first instance, which keeps running; false for a later launch, whose
        /// arguments have been handed to the first instance and which should exit.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            CommandLineArgs = Environment.GetCommandLineArgs().Skip(1).ToList();

            // One instance per user session: the user name is part of both names.
            string applicationIdentifier = uniqueName + Environment.UserName;
            channelName = string.Concat(applicationIdentifier, Delimiter, ChannelNameSuffix);

            singleInstanceMutex = new Mutex(true, applicationIdentifier, out bool firstInstance);
            if (firstInstance)
            {
                CreateRemoteService();
            }
            else
            {
                SignalFirstInstance(CommandLineArgs);
            }
            return firstInstance;
        }

        /// <summary>
        /// Stops listening and releases the mutex, so a new launch becomes the first instance.
        /// </summary>
        public static void Cleanup()
        {
            if (listenerCancellation != null)
            {
                listenerCancellation.Cancel();
                listenerCancellation = null;
            }
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static void CreateRemoteService()
        {
            listenerCancellation = new CancellationTokenSource();
            CancellationToken token = listenerCancellation.Token;
            listenerThread = new Thread(() => Listen(token))
            {
                Name = "SingleInstance listener",
                IsBackground = true
            };
            listenerThread.Start();
        }

        private static void Listen(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(channelName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        server.WaitForConnectionAsync(token).GetAwaiter().GetResult();
                        IList<string> args = ReadArguments(server);
                        ActivateFirstInstance(args);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // A launch that went away mid-message; wait for the next one.
                }
            }
        }

        private static void SignalFirstInstance(IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
                {
                    client.Connect(ConnectTimeoutMilliseconds);
                    WriteArguments(client, args);
                }
            }
            catch (TimeoutException)
            {
                // The first instance is still starting or is closing; this launch exits anyway.
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Arguments travel as a count followed by each argument, all length-prefixed UTF-8.
        /// </summary>
        private static void WriteArguments(Stream stream, IList<string> args)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(args.Count);
                foreach (string arg in args)
                {
                    writer.Write(arg ?? string.Empty);
                }
            }
        }

        private static IList<string> ReadArguments(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                int count = reader.ReadInt32();
                var args = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    args.Add(reader.ReadString());
                }
                return args;
            }
        }

        /// <summary>
        /// Hands the arguments to the running application on its UI thread.
        /// </summary>
        private static void ActivateFirstInstance(IList<string> args)
        {
            Application application = Application.Current;
            if (application == null)
            {
                return;
            }
            application.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Application.Current is TApplication app)
                {
                    app.SignalExternalCommandLineArgs(args);
                }
            }));
        }
    }
}
