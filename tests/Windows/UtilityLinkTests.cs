/*
 * Checks the parsers that turn rdp, smb and ssh links into program arguments or path parts, both
 * for well-formed links and for links they must refuse.
 */
using Stratus.WindowsClient.Utility;
using Xunit;

namespace Tests.Windows;

public class UtilityLinkTests
{
    [Fact]
    public void RdpLinkBecomesMstscArgumentsAndABadLinkNone()
    {
        var arguments = RdpUriParser.Parser(
            "rdp://full%20address=s:host.example:3390&screen%20mode%20id=i:2&desktopwidth=i:500&use%20multimon=i:0&desktopheight=i:100");

        // Three arguments come out: the full address as /v, screen mode id 2 as /f and
        // desktopwidth as /w. The use multimon and desktopheight entries add none.
        Assert.Equal(new[] { "/v:host.example:3390", "/f", "/w:500" }, arguments);
        // An address followed by a space and /admin gives no arguments, and so does a link without
        // the rdp scheme.
        Assert.Empty(RdpUriParser.Parser("rdp://full%20address=s:host%20/admin"));
        Assert.Empty(RdpUriParser.Parser("http://full%20address=s:host"));
    }

    [Fact]
    public void SmbLinkSplitsShareRootUserAndPassword()
    {
        // %5C decodes to a backslash and %40 to @. The password keeps its second colon, so only
        // the first colon splits the user from the password.
        var components = SmbUriParser.Parse("smb://DOMAIN%5Cjane:p%40ss:word@files.example/share/dir/doc.txt");

        Assert.Equal(@"\\files.example\share", components.ShareRoot);
        Assert.Equal(@"\\files.example\share\dir\doc.txt", components.FullPath);
        Assert.Equal(@"DOMAIN\jane", components.User);
        Assert.Equal("p@ss:word", components.Password);
        // A path containing .. is refused with a FormatException.
        Assert.Throws<FormatException>(() => SmbUriParser.Parse("smb://files.example/share/../c$"));
    }

    [Fact]
    public void SshLinkBecomesSshArgumentsAndRefusesOptionInjection()
    {
        Assert.Equal(new[] { "-p", "2222", "jane@host.example" }, SshUri.ParseArguments("ssh://jane@host.example:2222/"));
        // An IPv6 host loses its brackets, and with no port given no -p pair is added.
        Assert.Equal(new[] { "::1" }, SshUri.ParseArguments("ssh://[::1]"));
        // A user or host starting with a dash is refused so it cannot be read as an ssh option,
        // and port 70000 is past 65535.
        Assert.Throws<FormatException>(() => SshUri.ParseArguments("ssh://-oProxyCommand=calc@host.example"));
        Assert.Throws<FormatException>(() => SshUri.ParseArguments("ssh://-oProxyCommand=calc"));
        Assert.Throws<FormatException>(() => SshUri.ParseArguments("ssh://host.example:70000"));
    }
}
