/*
 * Empty marker interface: implementing it adds a tag, no members.
 */
namespace Shop.Domain.Common;

public interface IAggregateRoot
{
}
