using Shared.Base.Stream.Interfaces;

namespace Shared.Communication
{
    public interface ITextCommunicationFactory : ITextMessageCommunicationFactory
    {
    }
}
