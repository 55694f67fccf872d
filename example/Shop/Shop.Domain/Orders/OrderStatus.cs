using Shop.Domain.Common;

namespace Shop.Domain.Orders;

public class OrderStatus
{
}
