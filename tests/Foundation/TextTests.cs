/*
 * Checks that display texts are looked up from the embedded resource, and that Base64UrlEncoder
 * writes and reads Base64 without padding, using '-' where plain Base64 has '+'.
 */
using System.Security.Cryptography;
using System.Text;
using Shared.Client.Resources;
using Shared.Utility;
using Xunit;

namespace Tests.Foundation;

public class TextTests
{
    [Fact]
    public void DisplayTextsComeFromTheShippedResource()
    {
        // The English texts below are expected even though a German locale is set here.
        I18NHelper.SetLanguageFromLocale("de_DE");

        // Without an embedded resource the lookups would give back the keys.
        Assert.Equal("An internal error occurred.", DisplayMessages.InternalError);
        Assert.Equal("The connection failed.", I18NHelper.Localize("Exception.ConnectionFail"));
        // The two message classes must give different texts for the same property.
        Assert.NotEqual(new AuthenticationDisplayMessages().AuthenticationFailed, new CertificateAuthenticationDisplayMessages().AuthenticationFailed);
    }

    [Fact]
    public void PkceChallengeAndJwtPayloadUseUnpaddedBase64Url()
    {
        // RFC 7636 appendix B.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        // A 32-byte hash gives 43 characters here, with no trailing '=', and '-' appears in place
        // of '+'.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", Base64UrlEncoder.Encode(hash));

        // The input has 39 characters, which is not a multiple of four, so Decode must work
        // without the padding.
        Assert.Equal("{\"preferred_username\":\"a?b>\"}", Base64UrlEncoder.Decode("eyJwcmVmZXJyZWRfdXNlcm5hbWUiOiJhP2I-In0"));
    }
}
