using System.IO.Pipes;
using Shared.Base.Stream;
using Shared.Communication;
using Shared.Debug;

namespace Windows.Shared.Pipe
{
    public class PipeClientFactory : ITextCommunicationFactory
    {
        private readonly string _pipeName;
        private readonly int _timeout;

        /// <param name="timeout">connect timeout in seconds</param>
        public PipeClientFactory(string pipeName, int timeout)
        {
            _pipeName = pipeName;
            _timeout = timeout;
        }

        public TextLineStreamToMessageCommunication Create()
        {
            Log.Debug($"Connecting to pipe '{_pipeName}'");
            var clientStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            clientStream.Connect(_timeout * 1000);

            return new TextLineStreamToMessageCommunication(new PipeCommunication(new PipeClientCommunication(clientStream), _pipeName));
        }
    }
}
