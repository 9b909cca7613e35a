using System.Reflection;
using ObtaLio;
using Xunit;

namespace Tests.DxCom;

public class OpenSslBindingTests
{
    [Fact]
    public void BindsTheSystemLibsslIncludingThePeerCertificateCall()
    {
        // ObtaLio.OpenSSL is internal: read its bound state through reflection.
        var ssl = typeof(DxComMessage).Assembly.GetType("ObtaLio.OpenSSL");
        object Field(string name) => ssl.GetField(name, BindingFlags.Static | BindingFlags.Public).GetValue(null);
        Assert.True((int)Field("lib_version") >= 110);
        Assert.StartsWith("OpenSSL", (string)Field("lib_version_str"));
        Assert.NotNull(Field("SSL_get_peer_certificate"));
        Assert.NotNull(Field("SSL_new"));
    }
}
