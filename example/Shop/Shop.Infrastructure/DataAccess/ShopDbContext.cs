/*
 * EF Core context configured entirely by options passed to its constructor.
 */
using Microsoft.EntityFrameworkCore;

namespace Shop.Infrastructure.DataAccess;

public class ShopDbContext : DbContext
{
    public ShopDbContext(DbContextOptions<ShopDbContext> options)
        : base(options)
    {
    }
}
