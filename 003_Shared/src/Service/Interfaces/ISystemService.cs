/*
 * An async-disposable service started with a blocking flag that defaults to false.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Service.Interfaces;

public interface ISystemService : IAsyncDisposable
{
    Task StartServiceAsync(bool blocking = false);
}
