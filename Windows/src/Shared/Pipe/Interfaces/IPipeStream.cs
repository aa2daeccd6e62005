/*
 * Declares the pipe contract: a disposable byte stream that can run a callback while
 * impersonating, plus an event source that hands each newly opened PipeCommunication to its
 * subscribers.
 */
using System;

namespace Windows.Shared.Pipe.Interfaces
{
    public delegate void PipeStreamOpenDelegate(PipeCommunication pipeStream);

    public delegate void ImpersonateScope();

    public interface IPipeStream : IDisposable
    {
        void Impersonate(ImpersonateScope scope);

        void Write(byte[] data, int offset, int length);
        int Read(byte[] buffer, int offset, int length);
    }

    public interface IPipeStreamTransceiver
    {
        event PipeStreamOpenDelegate? OnPipeStreamOpen;
    }
}
