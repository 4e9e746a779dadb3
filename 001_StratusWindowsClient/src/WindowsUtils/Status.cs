/*
 * Byte codes for online, offline, signed-in and signed-off, numbered zero to three.
 */
namespace Stratus.WindowsClient.WindowsUtils;

public static class Status
{
    public static byte Online => 0x0;
    public static byte Offline => 0x1;
    public static byte SignedIn => 0x2;
    public static byte SignedOff => 0x3;
}
