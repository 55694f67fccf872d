/*
 * Order aggregate whose state changes only through its own methods: Create is the only public way
 * to make one, giving a new Guid and the current UTC time, and Rename replaces the name.
 */
using Shop.Domain.Common;

namespace Shop.Domain.Orders;

public class Order : IAggregateRoot
{
    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public Guid CustomerId { get; private set; }
    public OrderStatus Status { get; private set; } = null!;
    public Address ShippingAddress { get; private set; } = null!;
    public string? Note { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public List<object> Events { get; private set; } = new();

    /// <summary>
    /// Private, so outside code must go through Create.
    /// </summary>
    private Order()
    {
    }

    public static Order Create(string name, Guid customerId)
    {
        return new Order
        {
            Id = Guid.NewGuid(),
            Name = name,
            CustomerId = customerId,
            CreatedAt = DateTimeOffset.UtcNow
        };
    }

    public void Rename(string name)
    {
        Name = name;
    }

    private void Touch()
    {
        CreatedAt = DateTimeOffset.UtcNow;
    }
}
