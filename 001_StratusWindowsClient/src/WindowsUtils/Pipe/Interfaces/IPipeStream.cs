/*
 * Pipe stream contract: synchronous and asynchronous reads and writes over byte-array ranges, plus
 * running a callback, sync or async, inside an impersonation scope.
 */
using System;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces
{
    public delegate void ImpersonateScope();
    public delegate Task ImpersonateScopeAsync();

    public interface IPipeStream : IDisposable
    {
        void Impersonate(ImpersonateScope scope);
        Task ImpersonateAsync(ImpersonateScopeAsync scope);
        void Write(byte[] data, int offset, int length);
        Task WriteAsync(byte[] data, int offset, int length);
        int Read(byte[] buffer, int offset, int length);
        Task<int> ReadAsync(byte[] buffer, int offset, int length);
    }
}
