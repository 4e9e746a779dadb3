/*
 * Delegate that checks a server pipe connection and returns whether it is authorized, along with a
 * User string.
 */
using System.IO.Pipes;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    using ConnectionAuthResult = (bool Authorized, string User);
    internal delegate ConnectionAuthResult PipeConnectionAuthorizer(NamedPipeServerStream serverStream);
}
