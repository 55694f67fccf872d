/*
 * Aggregate root with an id and name set only inside the class.
 */
using Shop.Domain.Common;

namespace Shop.Domain.Customers;

public class Customer : IAggregateRoot
{
    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
}
