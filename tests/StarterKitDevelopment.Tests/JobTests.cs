/*
 * Tests each code-generation action end to end on a sample solution. Each test builds a new
 * Sample, sometimes rewriting some of its files first, then either asks which actions are offered
 * at a position or runs one with the answers typed into its dialog. It then checks the text of the
 * files written. Several tests run an action twice to show that a rerun adds no second copy of a
 * member or using. Some actions need the output of others, such as a query before its endpoint, so
 * the order of the Run calls inside a test matters.
 */
using Xunit;
using static StarterKitDevelopment.Tests.Sample;

namespace StarterKitDevelopment.Tests;

public class JobTests
{
    /// <summary>
    /// These paths are relative to the sample solution's root and are the keys that Run, Offered
    /// and Read take.
    /// </summary>
    private const string Order = "Shop.Domain/Orders/Order.cs";
    private const string Address = "Shop.Domain/Orders/Address.cs";
    private const string OrderStatus = "Shop.Domain/Orders/OrderStatus.cs";

    [Fact]
    public void AggregateRootIsOfferedItsFourActionsAndAPlainClassNoneOfThem()
    {
        using var sample = new Sample();
        // Both sides are sorted before comparing, so the order Offered returns doesn't matter, but
        // exactly these four actions must be offered: no more, no fewer.
        string[] aggregateActions = ["Create repository", "Create query", "Create migration", "Create entity configuration"];

        Assert.Equal(aggregateActions.Order(), sample.Offered(Order, 5, 14).Order());
        // Address is not an aggregate root, so it may be offered other actions (such as value
        // object) but none of these four.
        Assert.Empty(sample.Offered(Address, 3, 14).Intersect(aggregateActions));
    }

    [Fact]
    public void ValueObjectRewritesThePlainClassAndARerunAddsNothingTwice()
    {
        using var sample = new Sample();

        // Run returns the paths it wrote; the conversion edits Address in place and creates no
        // other file.
        Assert.Equal([Address], sample.Run(Address, 3, 14, "Create value object"));
        Assert.Equal(1, Count(sample.Read(Address), "using Shop.Domain.Common;"));
        // The rerun is at a different position, but it must still find the class and leave each
        // generated member and the using single, as the counts of 1 below check.
        sample.Run(Address, 5, 14, "Create value object");

        var text = sample.Read(Address);
        Assert.Equal(1, Count(text, "using Shop.Domain.Common;"));
        Assert.Contains("public class Address : ValueObject\n", text);
        Assert.Contains("public string Street { get; protected init; }", text);
        // Both get-only properties, Street and City, gain a protected init accessor, so the text
        // holds exactly two.
        Assert.Equal(2, Count(text, "protected init;"));
        Assert.Contains("    protected Address()\n", text);
        // The public constructor's parameters are the properties camel-cased, in declaration
        // order: Street gives street, City gives city.
        Assert.Contains("public Address(string street, string city)\n    {\n        Street = street;\n        City = city;\n    }", text);
        Assert.Contains("return new(Street, City);", text);
        Assert.Contains("protected override IEnumerable<object?> GetEqualityComponents()\n    {\n        yield return Street;\n        yield return City;\n    }", text);
        Assert.Equal(1, Count(text, "Clone()"));
        Assert.Equal(1, Count(text, "GetEqualityComponents()"));
        Assert.Equal(1, Count(text, "public Address("));
        // Once Address derives from ValueObject the action is no longer offered on it, and it is
        // never offered on an aggregate root such as Order.
        Assert.DoesNotContain("Create value object", sample.Offered(Address, 7, 20));
        Assert.DoesNotContain("Create value object", sample.Offered(Order, 5, 14));
    }

    [Fact]
    public void ValueObjectMakesAPrivateSetterProtected()
    {
        // The setup gives City a private setter, so the conversion has to widen the existing
        // setter rather than add an init accessor.
        using var sample = new Sample((Address, t => t.Replace("City { get; }", "City { get; private set; }")));

        sample.Run(Address, 3, 14, "Create value object");

        var text = sample.Read(Address);
        // Only the access changes (private set becomes protected set); Street, still get-only,
        // gets protected init as in the plain case.
        Assert.Contains("public string City { get; protected set; }", text);
        Assert.Contains("public string Street { get; protected init; }", text);
    }

    [Fact]
    public void EnumValueWritesTheValuesTypedInItsDialogAndARerunKeepsTheirOrder()
    {
        using var sample = new Sample();

        // The dialog answer is a semicolon-separated list. Each value becomes a static property
        // whose name is the value in Pascal case while Value keeps the raw text: IN_DELIVERY gives
        // InDelivery with Value "IN_DELIVERY".
        Assert.Equal([OrderStatus], sample.Run(OrderStatus, 3, 14, "Create enum value", "PENDING;PAID;IN_DELIVERY"));
        var text = sample.Read(OrderStatus);
        Assert.Equal(1, Count(text, "using Shop.Domain.Common;"));
        Assert.Contains("public class OrderStatus : EnumValue<string>\n", text);
        Assert.Contains("    public static OrderStatus Pending => new() { Value = \"PENDING\" };\n    public static OrderStatus Paid => new() { Value = \"PAID\" };\n    public static OrderStatus InDelivery => new() { Value = \"IN_DELIVERY\" };", text);
        // The set lists the properties in the order the values were typed.
        Assert.Contains("private static HashSet<string> POSSIBLE_VALUES => new HashSet<string>() { Pending.Value, Paid.Value, InDelivery.Value };", text);
        Assert.Contains("protected override HashSet<string> PossibleValues => POSSIBLE_VALUES;", text);
        Assert.Contains("protected OrderStatus()", text);
        Assert.Contains("public OrderStatus(string value) : base(value)", text);
        Assert.Contains("public OrderStatus Clone()", text);
        Assert.Contains("return new(Value);", text);

        // The rerun types a different list: CANCELLED and REFUNDED are new, and IN_DELIVERY is
        // left out.
        sample.Run(OrderStatus, 5, 14, "Create enum value", "PENDING;PAID;CANCELLED;REFUNDED");
        text = sample.Read(OrderStatus);
        // New properties are placed right after the last kept one (Paid), in typed order.
        Assert.Contains("Paid => new() { Value = \"PAID\" };\n    public static OrderStatus Cancelled => new() { Value = \"CANCELLED\" };\n    public static OrderStatus Refunded => new() { Value = \"REFUNDED\" };", text);
        // The set is rebuilt from the new list alone, so InDelivery is absent from it, and
        // Pending, typed again, is not duplicated.
        Assert.Contains("{ Pending.Value, Paid.Value, Cancelled.Value, Refunded.Value }", text);
        Assert.Equal(1, Count(text, " Pending =>"));
        Assert.Equal(1, Count(text, "using Shop.Domain.Common;"));
        Assert.Equal(1, Count(text, "EnumValue<string>"));
        // The base class, the constructors, Clone and PossibleValues must each still appear
        // exactly once after the rerun.
        foreach (var member in new[] { "PossibleValues =>", "OrderStatus()", "OrderStatus(string value)", "Clone()" })
            Assert.Equal(1, Count(text, member));
    }

    [Fact]
    public void EnumValueDropsEmptyValues()
    {
        using var sample = new Sample();

        // Splitting PENDING;;PAID; gives PENDING, an empty piece, PAID and another empty piece.
        // The empty ones make no property, so only two values reach the set.
        sample.Run(OrderStatus, 3, 14, "Create enum value", "PENDING;;PAID;");

        Assert.Contains("{ Pending.Value, Paid.Value }", sample.Read(OrderStatus));
    }

    [Fact]
    public void RepositoryWritesInterfaceAndAdapterAndRegistersTheDbSetOnce()
    {
        using var sample = new Sample();

        // The trailing arguments are the methods ticked in the dialog.
        var written = sample.Run(Order, 5, 14, "Create repository", "ByIdAsync", "AddAsync", "GetAllAsync");

        // Three files are written, in this order: the contract beside the aggregate in the domain
        // project, the adapter in infrastructure, and the existing DbContext, edited.
        Assert.Equal(["Shop.Domain/Orders/IOrderRepository.cs", "Shop.Infrastructure/DataAccess/Repositories/OrderRepositoryAdapter.cs", "Shop.Infrastructure/DataAccess/ShopDbContext.cs"], written);
        var contract = sample.Read("Shop.Domain/Orders/IOrderRepository.cs");
        Assert.Contains("namespace Shop.Domain.Orders;", contract);
        // GetAllAsync takes an optional nullable sequence of ids that defaults to null.
        Assert.Contains("Task<Order> ByIdAsync(Guid id);\n    Task<Order> AddAsync(Order entity);\n    Task<Order[]> GetAllAsync(IEnumerable<Guid>? ids = null);", contract);
        var adapter = sample.Read("Shop.Infrastructure/DataAccess/Repositories/OrderRepositoryAdapter.cs");
        Assert.StartsWith("using Microsoft.EntityFrameworkCore;\nusing Shop.Domain.Orders;\n\nnamespace Shop.Infrastructure.DataAccess.Repositories;", adapter);
        Assert.Contains("internal class OrderRepositoryAdapter : IOrderRepository", adapter);
        Assert.Contains("private readonly ShopDbContext _dbContext;\n    public OrderRepositoryAdapter(ShopDbContext dbContext)\n    {\n        _dbContext = dbContext;\n    }", adapter);
        Assert.Contains("return await _dbContext.Orders.FindAsync(id)", adapter);
        Assert.Contains("await _dbContext.Orders.AddAsync(entity);", adapter);
        Assert.Contains("var queryable = _dbContext.Orders.AsQueryable();", adapter);
        var context = sample.Read("Shop.Infrastructure/DataAccess/ShopDbContext.cs");
        Assert.Contains("using Shop.Domain.Orders;", context);
        // The DbSet property is added as the context's last member, right before its closing
        // brace.
        Assert.Contains("    public DbSet<Order> Orders { get; set; }\n}", context);

        sample.Run(Order, 5, 14, "Create repository", "GetAllAsync");
        // A rerun leaves the DbContext unchanged, because the DbSet for Order is already
        // registered.
        Assert.Equal(context, sample.Read("Shop.Infrastructure/DataAccess/ShopDbContext.cs"));
        Assert.Equal(1, Count(sample.Read("Shop.Infrastructure/DataAccess/Repositories/OrderRepositoryAdapter.cs"), "GetAllAsync("));
        Assert.Equal(1, Count(sample.Read("Shop.Infrastructure/DataAccess/Repositories/OrderRepositoryAdapter.cs"), "public OrderRepositoryAdapter("));
    }

    [Fact]
    public void RepositoryWritesOnlyTheTickedMethods()
    {
        using var sample = new Sample();

        // Two runs, each ticking a different method, add up: the second keeps what the first
        // wrote.
        sample.Run(Order, 5, 14, "Create repository", "ByIdAsync");
        sample.Run(Order, 5, 14, "Create repository", "GetAllAsync");

        foreach (var file in new[] { "Shop.Domain/Orders/IOrderRepository.cs", "Shop.Infrastructure/DataAccess/Repositories/OrderRepositoryAdapter.cs" })
        {
            var text = sample.Read(file);
            Assert.Equal(1, Count(text, "ByIdAsync("));
            Assert.Equal(1, Count(text, "GetAllAsync("));
            // AddAsync was never ticked, so neither file contains it.
            Assert.DoesNotContain("AddAsync", text);
        }
        Assert.Equal(1, Count(sample.Read("Shop.Infrastructure/DataAccess/ShopDbContext.cs"), "DbSet<Order>"));
    }

    [Fact]
    public void QueryWritesBothQueriesWithHandlersAndTheRepository()
    {
        using var sample = new Sample();

        // Ticking both queries writes two request classes and also the repository methods their
        // handlers call: GetQuery needs ByIdAsync and GetAllQuery needs GetAllAsync.
        var written = sample.Run(Order, 5, 14, "Create query", "GetQuery", "GetAllQuery");

        Assert.Contains("Shop.Application/Orders/GetOrderQuery.cs", written);
        Assert.Contains("Shop.Application/Orders/GetAllOrdersQuery.cs", written);
        Assert.Contains("Shop.Infrastructure/DataAccess/Repositories/OrderRepositoryAdapter.cs", written);
        var byId = sample.Read("Shop.Application/Orders/GetOrderQuery.cs");
        // The usings are written in this exact order, with MediatR before the domain namespace.
        Assert.StartsWith("using System;\nusing System.Threading;\nusing System.Threading.Tasks;\nusing MediatR;\nusing Shop.Domain.Orders;\n\nnamespace Shop.Application.Orders;", byId);
        Assert.Contains("public class GetOrderQuery : IRequest<Order>", byId);
        // The request's Id has a private setter and is set from the constructor.
        Assert.Contains("public Guid Id { get; private set; }\n    public GetOrderQuery(Guid id)\n    {\n        Id = id;\n    }", byId);
        Assert.Contains("internal class Handler : IRequestHandler<GetOrderQuery, Order>", byId);
        Assert.Contains("public Handler(IOrderRepository orderRepository)", byId);
        Assert.Contains("return await _orderRepository.ByIdAsync(query.Id);", byId);
        var all = sample.Read("Shop.Application/Orders/GetAllOrdersQuery.cs");
        Assert.Contains("public class GetAllOrdersQuery : IRequest<Order[]>", all);
        // The get-all query carries the same optional nullable ids that GetAllAsync takes.
        Assert.Contains("public GetAllOrdersQuery(IEnumerable<Guid>? ids)", all);
        Assert.Contains("return await _orderRepository.GetAllAsync(query.Ids);", all);
        var contract = sample.Read("Shop.Domain/Orders/IOrderRepository.cs");
        Assert.Contains("ByIdAsync", contract);
        Assert.Contains("GetAllAsync", contract);
    }

    [Fact]
    public void QueryWritesOnlyTheTickedQuery()
    {
        using var sample = new Sample();

        sample.Run(Order, 5, 14, "Create query", "GetQuery");

        // Only the ticked query's file exists in the folder, and the repository gains only the
        // method that query needs.
        Assert.Equal(["GetOrderQuery.cs"], sample.Files("Shop.Application/Orders"));
        Assert.DoesNotContain("GetAllAsync", sample.Read("Shop.Domain/Orders/IOrderRepository.cs"));
    }

    [Fact]
    public void CommandIsWrittenFromAStaticFactoryAndFromAnInstanceMethod()
    {
        using var sample = new Sample();

        // A command made from a static factory writes a single file. The command is named from the
        // method plus the aggregate (Create and Order give CreateOrderCommand), and its response
        // is the Guid of the new aggregate.
        Assert.Equal(["Shop.Application/Orders/CreateOrderCommand.cs"], sample.Run(Order, 20, 26, "Create command"));
        var create = sample.Read("Shop.Application/Orders/CreateOrderCommand.cs");
        Assert.Contains("public class CreateOrderCommand : IRequest<Guid>", create);
        // The factory's parameters become get-only properties in Pascal case, in their order.
        Assert.Contains("public string Name { get; }\n    public Guid CustomerId { get; }\n    public CreateOrderCommand(string name, Guid customerId)\n    {\n        Name = name;\n        CustomerId = customerId;\n    }", create);
        Assert.Contains("internal class Handler : IRequestHandler<CreateOrderCommand, Guid>", create);
        Assert.Contains("public Handler(IOrderRepository orderRepository, IUnitOfWork unitOfWork)", create);
        // The handler calls the factory with the command's properties, adds the result through the
        // repository and returns its Id.
        Assert.Contains("var order = Order.Create(command.Name, command.CustomerId);", create);
        Assert.Contains("await _orderRepository.AddAsync(order);", create);
        Assert.Contains("return order.Id;", create);

        // From an instance method (Rename) the command gets an Id first, for loading the
        // aggregate, then the method's parameters. It has no response type.
        sample.Run(Order, 31, 17, "Create command");
        var rename = sample.Read("Shop.Application/Orders/RenameOrderCommand.cs");
        Assert.Contains("public class RenameOrderCommand : IRequest\n", rename);
        Assert.Contains("public Guid Id { get; }\n    public string Name { get; }\n    public RenameOrderCommand(Guid id, string name)", rename);
        Assert.Contains("var order = await _orderRepository.ByIdAsync(command.Id);", rename);
        Assert.Contains("order.Rename(command.Name);", rename);
        // After the instance method runs, the handler commits through the unit of work.
        Assert.Contains("await _unitOfWork.CommitAsync();", rename);
    }

    [Fact]
    public void CommandIsOfferedOnlyOnPublicMethodsOfAggregateRoots()
    {
        using var sample = new Sample();

        // Going by the test's name, this position on Order must not offer the action.
        Assert.DoesNotContain("Create command", sample.Offered(Order, 36, 18));
        sample.Run(Address, 3, 14, "Create value object");
        // FindIndex is zero-based, so adding one turns the index into the one-based numbering used
        // by the other positions. The Clone method it finds is public, but it sits in a value
        // object, not an aggregate root.
        var clone = sample.Read(Address).Split('\n').ToList().FindIndex(l => l.Contains("public Address Clone()")) + 1;
        Assert.DoesNotContain("Create command", sample.Offered(Address, clone, 27));
    }

    [Fact]
    public void EndpointAddsControllerActionsForQueriesAndCommands()
    {
        using var sample = new Sample();
        // The endpoint action starts from an existing request, so the queries and commands are
        // generated first.
        sample.Run(Order, 5, 14, "Create query", "GetQuery", "GetAllQuery");
        sample.Run(Order, 20, 26, "Create command");
        sample.Run(Order, 31, 17, "Create command");
        const string controllerFile = "Shop.Api/Controllers.Orders/OrdersController.cs";

        // The first endpoint for Order writes the DTO and then the controller, in that order;
        // later endpoints only add to the controller.
        Assert.Equal(["Shop.Api/Controllers.Orders/Dtos/OrderDto.cs", controllerFile], sample.Run("Shop.Application/Orders/GetOrderQuery.cs", 9, 14, "Create endpoint"));
        foreach (var request in new[] { "GetAllOrdersQuery", "RenameOrderCommand", "CreateOrderCommand" })
            sample.Run($"Shop.Application/Orders/{request}.cs", 9, 14, "Create endpoint");

        var controller = sample.Read(controllerFile);
        Assert.Contains("namespace Shop.Api.Controllers.Orders;", controller);
        Assert.Contains("[Route(\"/api/orders\")]\npublic class OrdersController : ControllerBase", controller);
        // A by-id query maps to GET with the id in the route, and its single result goes through
        // the array converter and comes back out with First.
        Assert.Contains("[HttpGet(\"{id}\")]\n    public async Task<OrderDto> GetOrderAsync(Guid id)\n    {\n        var order = await _mediator.Send(new GetOrderQuery(id));\n        return ConvertOrders([order]).First();", controller);
        Assert.Contains("private OrderDto[] ConvertOrders(Order[] orders)", controller);
        // The optional ids of the get-all query are bound from the query string.
        Assert.Contains("[HttpGet]\n    public async Task<OrderDto[]> GetAllOrdersAsync([FromQuery] IEnumerable<Guid>? ids)", controller);
        Assert.Contains("var orders = await _mediator.Send(new GetAllOrdersQuery(ids));\n        return ConvertOrders(orders);", controller);
        // A command with an Id maps to PUT with the id in the route and the command in the body;
        // it returns nothing because the command has no response.
        Assert.Contains("[HttpPut(\"{id}\")]\n    public async Task RenameOrderAsync(Guid id, [FromBody] RenameOrderCommand command)\n    {\n        await _mediator.Send(command);", controller);
        Assert.Contains("[HttpPost]\n    public async Task<Guid> CreateOrderAsync([FromBody] CreateOrderCommand command)\n    {\n        return await _mediator.Send(command);", controller);
        // Both queries return orders, but the converter is written only once.
        Assert.Equal(1, Count(controller, "OrderDto[] ConvertOrders("));
        var usings = controller.Split('\n').Where(l => l.StartsWith("using ")).ToList();
        // Four endpoints each adding their usings must leave no using line twice.
        Assert.Equal(usings.Distinct(), usings);
        var dto = sample.Read("Shop.Api/Controllers.Orders/Dtos/OrderDto.cs");
        Assert.Contains("public Guid Id { get; }", dto);
        Assert.Contains("public string? Note { get; }", dto);
        Assert.DoesNotContain("Events", dto);
        // The DTO copies the aggregate's data into get-only properties and leaves out Events.
        Assert.DoesNotContain("set;", dto);
        Assert.Contains("public OrderDto(Order order)\n    {\n        Id = order.Id;", dto);
        // Endpoints come from requests, so the aggregate itself is not offered the action.
        Assert.DoesNotContain("Create endpoint", sample.Offered(Order, 5, 14));
    }

    [Fact]
    public void EndpointReturnsATypeDeclaredOutsideTheSolutionAsItIsAndItsDtoSkipsPropertiesWithNoSetter()
    {
        // Builds a minimal request class with a get-only Name and the given response type, so a
        // test can pick a response that is not an aggregate.
        static string Request(string name, string response) =>
            $"using MediatR;\n\nnamespace Shop.Application.Orders;\n\npublic class {name} : IRequest<{response}>\n{{\n    public {name}(string name)\n    {{\n        Name = name;\n    }}\n\n    public string Name {{ get; }}\n}}\n";
        // Adds to Order a get-only Version and an expression-bodied IsNamed. Neither has a setter,
        // so the DTO must leave both out.
        using var sample = new Sample(
            (Order, t => t.Replace("    private Order()", "    public int Version { get; }\n    public bool IsNamed => Name != string.Empty;\n\n    private Order()")),
            ("Shop.Application/Orders/CountOrdersQuery.cs", _ => Request("CountOrdersQuery", "int")),
            ("Shop.Application/Orders/ArchiveOrdersCommand.cs", _ => Request("ArchiveOrdersCommand", "Guid[]")));

        sample.Run("Shop.Application/Orders/CountOrdersQuery.cs", 5, 14, "Create endpoint");
        sample.Run("Shop.Application/Orders/ArchiveOrdersCommand.cs", 5, 14, "Create endpoint");

        var controller = sample.Read("Shop.Api/Controllers.Orders/OrdersController.cs");
        // A response of int is returned as it is, and the request's constructor parameter is bound
        // from the query string.
        Assert.Contains("public async Task<int> CountOrdersAsync([FromQuery] string name)", controller);
        Assert.Contains("public async Task<Guid[]> ArchiveOrdersAsync([FromBody] ArchiveOrdersCommand command)\n    {\n        return await _mediator.Send(command);", controller);
        // Neither response is an aggregate, so no DTO namespace is imported.
        Assert.DoesNotContain("Dtos", controller);
        sample.Run(Order, 5, 14, "Create query", "GetQuery");
        sample.Run("Shop.Application/Orders/GetOrderQuery.cs", 9, 14, "Create endpoint");
        var dto = sample.Read("Shop.Api/Controllers.Orders/Dtos/OrderDto.cs");
        Assert.Contains("public string Name { get; }", dto);
        Assert.DoesNotContain("Version", dto);
        // Name is copied into the DTO, but Version and IsNamed, which have no setter in Order, are
        // not.
        Assert.DoesNotContain("IsNamed", dto);
    }

    [Fact]
    public void MigrationCreatesTheAggregatesTable()
    {
        // Address gains a decimal Fee, and Order gains a second Address property, BillingAddress,
        // so the value-object mapping is checked for two properties.
        using var sample = new Sample(
            (Address, t => t.Replace("    public string City { get; }", "    public string City { get; }\n    public decimal Fee { get; }")),
            (Order, t => t.Replace("    public string? Note", "    public Address BillingAddress { get; private set; } = null!;\n    public string? Note")));
        // Address and OrderStatus are converted first, so the migration sees a value object and an
        // enum value on Order.
        sample.Run(Address, 3, 14, "Create value object");
        sample.Run(OrderStatus, 3, 14, "Create enum value", "PENDING");

        var file = Assert.Single(sample.Run(Order, 5, 14, "Create migration"));

        // The file name is a twelve-digit stamp followed by _AddOrdersTable, in the project's
        // Migrations folder.
        Assert.Matches(@"^Shop\.Migrations/Migrations/\d{12}_AddOrdersTable\.cs$", file);
        // Part 2 of the split path is the file name, and its first twelve characters are the
        // stamp. For 000000000001_AddOrdersTable.cs the attribute must read
        // Migration(000000000001).
        var stamp = file.Split('/')[2][..12];
        var text = sample.Read(file);
        Assert.StartsWith("using FluentMigrator;\nusing Webinex.Migrations;\n\nnamespace Shop.Migrations.Migrations;", text);
        Assert.Contains($"[Migration({stamp})]\npublic class AddOrdersTable : Migration", text);
        // All whitespace is removed, so the column chains match however the generator breaks and
        // indents them.
        var columns = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        Assert.Contains("Create.Table(\"Orders\").WithColumn(\"Id\",x=>x.AsGuid().NotNullable().PrimaryKey())", columns);
        Assert.Contains(".WithColumn(\"Name\",x=>x.AsString().NotNullable())", columns);
        // The enum value Status is stored as a string of length 250.
        Assert.Contains(".WithColumn(\"Status\",x=>x.AsString(250).NotNullable())", columns);
        // Each value-object property is flattened into one column per member, named
        // property_member, such as ShippingAddress_Street.
        foreach (var property in new[] { "ShippingAddress", "BillingAddress" })
            Assert.Contains($".WithColumn(\"{property}_Street\",x=>x.AsString().NotNullable()).WithColumn(\"{property}_City\",x=>x.AsString().NotNullable())", columns);
        // Fee appears in no column, even though Address now has it.
        Assert.DoesNotContain("Fee", text);
        // The nullable string Note gives a nullable column; the other columns are not nullable.
        Assert.Contains(".WithColumn(\"Note\",x=>x.AsString().Nullable())", columns);
        Assert.Contains(".WithColumn(\"CreatedAt\",x=>x.AsDateTimeOffset().NotNullable());", columns);
        Assert.DoesNotContain("Events", text);
        Assert.Contains("Delete.Table(\"Orders\");", text);
    }

    [Fact]
    public void EntityConfigurationMapsTheAggregateAndARerunAddsNothing()
    {
        using var sample = new Sample();
        // The configuration maps value objects and enum values, so Address and OrderStatus are
        // converted first.
        sample.Run(Address, 3, 14, "Create value object");
        sample.Run(OrderStatus, 3, 14, "Create enum value", "PENDING");
        const string file = "Shop.Infrastructure/DataAccess/Configurations/OrderConfiguration.cs";

        Assert.Equal([file], sample.Run(Order, 5, 14, "Create entity configuration"));
        var text = sample.Read(file);
        // The namespace is Shop.Infrastructure.Configurations even though the folder is
        // DataAccess/Configurations; the next test changes it through Shop.codegen.xml. The
        // Customers using is there for the foreign key to Customer.
        Assert.StartsWith("using Microsoft.EntityFrameworkCore;\nusing Microsoft.EntityFrameworkCore.Metadata.Builders;\nusing Shop.Domain.Orders;\nusing Shop.Domain.Customers;\n\nnamespace Shop.Infrastructure.Configurations;", text);
        // The class name is plural (OrdersConfiguration) while the file is named after the
        // aggregate (OrderConfiguration.cs).
        Assert.Contains("public class OrdersConfiguration : IEntityTypeConfiguration<Order>", text);
        Assert.Contains("public void Configure(EntityTypeBuilder<Order> builder)", text);
        // Each mapping statement must appear exactly once: the table, the key, the ignored Events,
        // the owned Status and ShippingAddress, and the foreign key through CustomerId.
        foreach (var statement in new[] { "builder.ToTable(\"Orders\");", "builder.HasKey(x => x.Id);", "builder.Ignore(x => x.Events);",
                     "builder.OwnsOne(x => x.Status, o =>", ".HasColumnName(\"Status\"));", "builder.OwnsOne(x => x.ShippingAddress);",
                     "builder.HasOne<Customer>().WithMany().HasForeignKey(x => x.CustomerId);" })
            Assert.Equal(1, Count(text, statement));

        // A rerun finds everything in place and writes no file, so Run returns an empty list.
        Assert.Empty(sample.Run(Order, 5, 14, "Create entity configuration"));
    }

    [Fact]
    public void EntityConfigurationUpdatesTheExistingClassInTheConfiguredNamespace()
    {
        const string file = "Shop.Infrastructure/DataAccess/Configurations/OrderConfiguration.cs";
        // The setup points the configured namespace at the existing file's namespace and seeds
        // that file with one custom statement.
        using var sample = new Sample(
            ("Shop.codegen.xml", t => t.Replace("Shop.Infrastructure.Configurations", "Shop.Infrastructure.DataAccess.Configurations")),
            (file, _ => "using Microsoft.EntityFrameworkCore;\nusing Microsoft.EntityFrameworkCore.Metadata.Builders;\nusing Shop.Domain.Orders;\n\nnamespace Shop.Infrastructure.DataAccess.Configurations;\n\npublic class OrdersConfiguration : IEntityTypeConfiguration<Order>\n{\n    public void Configure(EntityTypeBuilder<Order> builder)\n    {\n        builder.Property(x => x.Name).HasMaxLength(100);\n    }\n}\n"));

        sample.Run(Order, 5, 14, "Create entity configuration");

        var text = sample.Read(file);
        // The run updates the existing class, so the custom statement survives, the generated ones
        // are added, and no second class is declared.
        Assert.Contains("builder.Property(x => x.Name).HasMaxLength(100);", text);
        Assert.Contains("builder.ToTable(\"Orders\");", text);
        Assert.Equal(1, Count(text, "class OrdersConfiguration"));
    }

    [Fact]
    public void EntityConfigurationWritesOnlyTheStatementsForPropertiesTheClassHas()
    {
        using var sample = new Sample();

        // Customer is configured from its own properties: it gets a key, and, as the test's name
        // says, no statement for a property it doesn't have, such as Events.
        sample.Run("Shop.Domain/Customers/Customer.cs", 5, 14, "Create entity configuration");

        var text = sample.Read("Shop.Infrastructure/DataAccess/Configurations/CustomerConfiguration.cs");
        Assert.Contains("builder.HasKey(x => x.Id);", text);
        Assert.DoesNotContain("Events", text);
    }
}
