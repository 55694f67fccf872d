/*
 * Declares one asynchronous commit; implementations decide what committing does.
 */
namespace Shop.Domain.Common;

public interface IUnitOfWork
{
    Task CommitAsync();
}
