using System.IO;
using System.Text;
using Danmu;
using Xunit;

public class CommonTests
{
    [Fact]
    public void GetIntFromStringTakesTheFirstNumber()
    {
        Assert.Equal(12, Common.getIntFromString("x12y3"));
        Assert.Equal(0, Common.getIntFromString("none"));
    }

    [Theory]
    [InlineData(0, "零")]
    [InlineData(15, "十五")]
    [InlineData(101, "一百零一")]
    [InlineData(1010, "一千零一十")]
    [InlineData(10001, "一万零一")]
    [InlineData(120000, "十二万")]
    [InlineData(200300000, "二亿零三十万")]
    public void NumberToChineseReadsAsSpoken(int number, string expected)
    {
        Assert.Equal(expected, Common.NumberToChinese(number));
    }

    [Fact]
    public void GetFileEncodeTypeFollowsTheByteOrderMark()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[] { 0xEF, 0xBB, 0xBF, 0x41 });
        Assert.Equal(Encoding.UTF8, Common.GetFileEncodeType(path));
        File.WriteAllBytes(path, new byte[] { 0xFF, 0xFE, 0x41, 0 });
        Assert.Equal(Encoding.Unicode, Common.GetFileEncodeType(path));
        File.WriteAllBytes(path, new byte[] { 0x41, 0x42 });
        Assert.Equal(Encoding.Default, Common.GetFileEncodeType(path));
        File.Delete(path);
    }
}
