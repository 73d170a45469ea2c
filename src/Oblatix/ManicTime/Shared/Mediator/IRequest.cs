/*
 * Ties a request type to its response type; declares no members.
 */
namespace Oblatix.ManicTime.Shared.Mediator
{
    public interface IRequest<TResponse>
    {
    }
}
