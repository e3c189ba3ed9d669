/*
 * Unit tests for the static Common helpers. They cover integers to byte arrays and back, strings
 * to bytes, the current time stamp, input checks against a pattern, and finding types by name
 * along with their default objects. No test keeps shared state.
 */
using System;
using System.Text;
using Xunit;
using dalveLix.CommonLibs;

public class CommonTests
{
    [Fact]
    public void IntsRoundTripThroughBigEndianBytes()
    {
        // 0x01020304 becomes bytes 1, 2, 3, 4, most significant first, and Bytes2Int reverses it
        // for the same width.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, Common.Int2ByteArray(0x01020304, 4));
        Assert.Equal(0x01020304, Common.Bytes2Int(Common.Int2ByteArray(0x01020304, 4), 4));
        // A single byte holds 200 as 0xC8, and reading it back gives 200, so one byte is not read
        // as signed.
        Assert.Equal(new byte[] { 200 }, Common.Int2ByteArray(200, 1));
        Assert.Equal(200, Common.Bytes2Int(Common.Int2ByteArray(200, 1), 1));
        // A width of 8 pads the value with leading zeros.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 5 }, Common.Int2ByteArray(5, 8));
        Assert.Equal(5, Common.Bytes2Int(Common.Int2ByteArray(5, 8), 8));
        Assert.Equal(0x1234, Common.Bytes2Int(Common.Int2ByteArray(0x1234, 2), 2));
    }

    [Fact]
    public void StringsToBytesAndBackDropTheHeader()
    {
        Assert.Equal(Encoding.Default.GetBytes("abc"), Common.String2Bytes("abc"));
        // The input starts with the two bytes 0 and 3 and ends with a space, yet only abc comes
        // back, so both are dropped.
        Assert.Equal("abc", Common.Bytes2String(new byte[] { 0, 3, (byte)'a', (byte)'b', (byte)'c', (byte)' ' }));
    }

    [Fact]
    public void CurrentTimeIsNowAsYearToSecond()
    {
        // ParseExact fails unless the text is exactly date, underscore, time to the second; the
        // stamp has no fraction, so up to two seconds of lag are allowed.
        DateTime time = DateTime.ParseExact(Common.GetCurrentTime(), "yyyyMMdd_HHmmss", null);
        Assert.InRange((DateTime.Now - time).TotalSeconds, 0, 2);
    }

    [Fact]
    public void InputCheckFollowsTheRule()
    {
        Assert.True(Common.CheckInputIsLegal("_name1", Common.StringLegalCheckRule));
        Assert.False(Common.CheckInputIsLegal("1name", Common.StringLegalCheckRule));
        // An invalid pattern, here an unclosed bracket, must surface as a plain Exception, since
        // Assert.Throws demands that exact type.
        Assert.Throws<Exception>(() => Common.CheckInputIsLegal("name", "["));
    }

    [Fact]
    public void TypesAreFoundByKeywordFullNameAndShortName()
    {
        // C# keywords, full names and short library class names through NewType are all accepted,
        // and an unknown name throws TypeLoadException.
        Assert.Equal(typeof(int), Common.GetTypeByString("int"));
        Assert.Equal(typeof(StringBuilder), Common.GetTypeByString("System.Text.StringBuilder"));
        Assert.Equal(typeof(XMLParser), Common.NewType("XMLParser"));
        Assert.Throws<TypeLoadException>(() => Common.GetTypeByString("NoSuchType"));
        // An arrayof name gives typeof(Array) as the type, while InitObjectByType makes an empty
        // array of the named element type, as arrayofint shows.
        Assert.Equal(typeof(Array), Common.GetTypeByString("arrayofobject"));
        Assert.Equal(false, Common.InitObjectByType("bool"));
        Assert.Equal(string.Empty, Common.InitObjectByType("string"));
        Assert.Equal(new int[0], Common.InitObjectByType("arrayofint"));
        Assert.Null(Common.InitObjectByType("hobject"));
    }
}
