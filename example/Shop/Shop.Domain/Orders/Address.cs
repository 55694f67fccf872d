/*
 * Read-only Street and City pair, used as an order's shipping address.
 */
namespace Shop.Domain.Orders;

public class Address
{
    public string Street { get; }
    public string City { get; }
}
