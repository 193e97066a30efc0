using System.IO.Pipes;
using System.Text;
using Nordetia.Windows.Ipc;
using Xunit;

namespace Nordetia.Tests.Ipc;

/// <summary>
/// WaitForMessage sets PipeTransmissionMode.Message and reads IsMessageComplete, which only
/// Windows pipes support, so only the writing side is run here.
/// </summary>
public class MessageBrokerTests
{
    [Fact]
    public void WriteMessage_OverPipe_ArrivesAsOneFrameThatParsesBack()
    {
        using var server = new AnonymousPipeServerStream(PipeDirection.Out);
        using var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle);
        PipeMessage sent = PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_VIEW_PHOTO, "/photos/Ærøskøbing.jpg|/photos/b.jpg");

        new MessageBroker(server).WriteMessage(sent);
        server.Dispose();
        string text = new StreamReader(client, Encoding.UTF8).ReadToEnd();

        PipeMessage received = PipeMessage.FromString(text);
        Assert.Equal(sent.MessageType, received.MessageType);
        Assert.Equal(sent.Payload, received.Payload);
    }
}
