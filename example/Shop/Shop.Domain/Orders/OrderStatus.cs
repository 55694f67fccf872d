/*
 * Empty class used as the type of an order's status.
 */
namespace Shop.Domain.Orders;

public class OrderStatus
{
}
