// BusinessLogic.cs imports this namespace; the first commit puts no type in it.
namespace Shared.Client.App.Contracts.Sites
{
}
