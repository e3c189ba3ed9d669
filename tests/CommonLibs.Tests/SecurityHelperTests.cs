/*
 * Tests for SecurityHelper's MD5 text hash and its DES encryption round trip.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using dalveLix.CommonLibs;

public class SecurityHelperTests
{
    [Fact]
    public void Md5IsTakenOfTheBase64Text()
    {
        // The expected value is the MD5 of the Base64 text of the UTF-8 bytes, not of the bytes
        // themselves, written as uppercase hex without dashes.
        byte[] hash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes("密码abc"))));
        Assert.Equal(BitConverter.ToString(hash).Replace("-", ""), SecurityHelper.GetStrMd5("密码abc"));
    }

    [Fact]
    public void DesRoundTripsOnlyWithTheRightKey()
    {
        string secret = SecurityHelper.EncryptDES("明文 text", "key12345");
        Assert.Equal("明文 text", SecurityHelper.DecryptDES(secret, "key12345"));
        // A different eight-character key must not return the plain text.
        Assert.NotEqual("明文 text", SecurityHelper.DecryptDES(secret, "other123"));
        // A five-character key gives null instead of throwing, while DES needs the eight-character
        // keys above.
        Assert.Null(SecurityHelper.EncryptDES("明文 text", "short"));
    }
}
