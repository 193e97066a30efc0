using Nordetia.Windows.Ipc;
using Xunit;

namespace Nordetia.Tests.Ipc;

public class PipeMessageTests
{
    [Theory]
    [InlineData(PipeMessage.MSG_ID_RESPONSE, ErrorCodes.S_OK)]
    [InlineData(PipeMessage.MSG_ID_RESPONSE, ErrorCodes.E_INVALID_LIBRARY)]
    [InlineData(PipeMessage.MSG_ID_SCAN_IMG, "C:/Photos/a.jpg|C:/Photos/b.jpg")]
    [InlineData(PipeMessage.MSG_ID_HELLO, "")]
    public void FactoryMessage_WrittenAndParsedBack_KeepsTypeFieldsAndCode(string type, string payload)
    {
        string text = PipeMessage.CreatePipeMessage(type, payload).ToString();

        PipeMessage parsed = PipeMessage.FromString(text);

        Assert.Equal(type, parsed.MessageType);
        Assert.Equal(payload, parsed.Payload);
        Assert.Equal(payload.Split(PipeMessage.MSG_PAYLOAD_SEGMENT_SEPARATOR), parsed.Payload.Split(PipeMessage.MSG_PAYLOAD_SEGMENT_SEPARATOR));
    }

    [Theory]
    [InlineData("\u0003R\u0003OK\u0003\u0004")]          // no start token
    [InlineData("\u0002\u0003R\u0003OK\u0003")]          // no end token
    [InlineData("\u0002\u0003R\u0003O\u0003K\u0003\u0004")] // char 3 inside the payload
    [InlineData("\u0002\u0003ERROR\u0003OK\u0003\u0004")] // type outside the list
    [InlineData("\u0003\u0002ROK\u0004")]                 // layout of the copy left out of the build
    public void FromString_MalformedText_Throws(string text)
    {
        Assert.Throws<InvalidOperationException>(() => PipeMessage.FromString(text));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    public void FromString_NoText_ThrowsArgumentNull(string text)
    {
        Assert.Throws<ArgumentNullException>(() => PipeMessage.FromString(text));
    }

    [Fact]
    public void CreatePipeMessage_TypeOutsideList_Throws()
    {
        // PipeServer and some handlers build replies of type "ERROR", which the list does not hold.
        Assert.Throws<InvalidOperationException>(() => PipeMessage.CreatePipeMessage("ERROR", "Invalid message"));
    }
}
