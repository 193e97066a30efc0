using Nordetia.Windows.Ipc;
using Xunit;

namespace Nordetia.Tests.Ipc;

public class PipeMessageTests
{
    [Fact]
    public void FactoryMessage_WrittenAndParsedBack_KeepsTypeAndPayload()
    {
        string text = PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_SCAN_IMG, "C:/Photos/a.jpg|C:/Photos/b.jpg").ToString();

        PipeMessage parsed = PipeMessage.FromString(text);

        Assert.Equal(PipeMessage.MSG_ID_SCAN_IMG, parsed.MessageType);
        Assert.Equal("C:/Photos/a.jpg|C:/Photos/b.jpg", parsed.Payload);
    }

    [Theory]
    [InlineData("\u0003R\u0003OK\u0003\u0004")]          // no start token
    [InlineData("\u0002\u0003R\u0003OK\u0003")]          // no end token
    [InlineData("\u0002\u0003R\u0003O\u0003K\u0003\u0004")] // char 3 inside the payload
    [InlineData("\u0002\u0003ERROR\u0003OK\u0003\u0004")] // type outside the list
    public void FromString_MalformedText_Throws(string text)
    {
        Assert.Throws<InvalidOperationException>(() => PipeMessage.FromString(text));
    }

    [Fact]
    public void FromString_NoText_ThrowsArgumentNull()
    {
        Assert.Throws<ArgumentNullException>(() => PipeMessage.FromString(""));
    }

    [Fact]
    public void CreatePipeMessage_TypeOutsideList_Throws()
    {
        Assert.Throws<InvalidOperationException>(() => PipeMessage.CreatePipeMessage("ERROR", "Invalid message"));
    }
}
