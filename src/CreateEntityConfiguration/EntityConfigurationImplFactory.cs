/*
 * Builds or updates an Entity Framework Core IEntityTypeConfiguration class for an entity class
 * declaration. GetConfiguration either parses the text of an existing configuration class found by
 * its full name, or creates a new file with the class skeleton and its using directives. A
 * Configure method is then reused or created, and its body receives mapping statements only for
 * members the body does not already reference. Namespaces of entities used as foreign keys are
 * gathered while the body is built and added as imports afterwards, so CreateImplementation must
 * run AddConfigureMethod before AddImports.
 */
using JetBrains.Metadata.Reader.API;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.File;

namespace StarterKitDevelopment.CreateEntityConfiguration;

public class EntityConfigurationImplFactory(
    IClassDeclaration @class, 
    CodeGenSettings settings, 
    ISolution solution)
{
    /// <summary>
    /// The pluralized entity name followed by "Configuration"; this name is used both to look up an
    /// existing class and to declare a new one.
    /// </summary>
    string ConfigurationName => @class.DeclaredName.Pluralize() + "Configuration";
    /// <summary>
    /// Filled by AddForeignProperty while the body is built and read by AddImports, so it holds
    /// data only after AddConfigureMethod has run.
    /// </summary>
    private readonly List<INamespace> _namespacesToImport = new();

    public FileGenerationResult CreateImplementation()
    {
        var file = GetConfiguration();
        // The generated file holds one class, so the first class declaration is the configuration
        // to edit.
        var configuration = file.File.Descendants<IClassDeclaration>().First();

        var factory = CSharpElementFactory.GetInstance(configuration);

        AddConfigureMethod(factory, configuration);
        AddImports(factory, file.File);

        return file;
    }

    private void AddImports(CSharpElementFactory factory, ICSharpFile file)
    {
        foreach (var import in _namespacesToImport)
        {
            file.AddImport(factory.CreateUsingDirective(import.QualifiedName));
        }
    }

    private void AddConfigureMethod(CSharpElementFactory factory, IClassDeclaration configuration)
    {
        // An existing Configure method keeps its statements and only gains missing ones; otherwise
        // a new method is created with a builder typed to the entity.
        var method = configuration.MethodDeclarations
                         .FirstOrDefault(x => x.DeclaredName == "Configure")
                     ?? (IMethodDeclaration)factory.CreateTypeMemberDeclaration(
                         $"public void Configure(EntityTypeBuilder<{@class.DeclaredName}> builder)");

        // A zero-length body is passed as null so that CreateBody replaces it with a new empty
        // block.
        var body = CreateBody(factory, method.Body?.IsZeroLength() is true ? null : method.Body);

        method.SetBody(body);

        configuration.AddOrReplaceMethodDeclaration(method);
    }

    private ICSharpStatement? FindStatement(ITreeNode root, string name)
    {
        var lambdas = root.Descendants<ILambdaExpression>();
        var child = root.FirstChild;
        ICSharpStatement? result = null;

        while (child is not null)
        {
            if (child is ILambdaExpression lambda && lambda.NameIdentifier?.Name == name)
            {
                result = lambda.GetContainingStatement();
            }
            else
                FindStatement(child, name);

            child = child.NextSibling;
        }

        return result;
    }

    private IBlock CreateBody(CSharpElementFactory factory, IBlock? body)
    {
        body ??= factory.CreateEmptyBlock();

        // The references are collected once, before anything is added, so the statements generated
        // below never count as existing references in later checks.
        var references = body.Descendants<IReferenceExpression>().Collect();

        // ToTable uses the pluralized entity name as the table name and is added only if no
        // reference in the body is named ToTable.
        if (references.All(x => x.NameIdentifier.Name != "ToTable"))
        {
            var statement = factory.CreateStatement($"builder.ToTable(\"{@class.DeclaredName.Pluralize()}\");");
            body.AddStatementBefore(statement, null);
        }

        // Events is ignored and Id used as the key only when the entity declares such a property
        // and the body does not already mention it.
        if (@class.PropertyDeclarations.Any(x => x.DeclaredName == "Events") &&
            references.All(x => x.NameIdentifier?.Name != "Events"))
        {
            var statement = factory.CreateStatement($"builder.Ignore(x => x.Events);");
            body.AddStatementBefore(statement, null);
        }

        if (@class.PropertyDeclarations.Any(x => x.DeclaredName == "Id") &&
            references.All(x => x.NameIdentifier?.Name != "Id"))
        {
            var statement = factory.CreateStatement($"builder.HasKey(x => x.Id);");
            body.AddStatementBefore(statement, null);
        }

        foreach (var prop in @class.PropertyDeclarations)
        {
            // Any reference with the property's name, such as x.Price in an existing statement,
            // counts as already mapped, so the property is skipped.
            if (references.Any(x => x.NameIdentifier?.Name == prop.DeclaredName))
            {
                continue;
            }

            if (prop.HasSuperType(settings.EnumValueFullyQualifiedName))
            {
                AddEnumStatements(factory, body, prop);
                continue;
            }

            if (prop.HasSuperType(settings.ValueObjectFullyQualifiedName))
            {
                AddValueObjectStatements(factory, body, prop);

                continue;
            }

            // A Guid property such as CustomerId has every "Id" removed, giving "Customer"; if an
            // aggregate root of that short name exists, a foreign key to it is mapped, otherwise
            // nothing is added.
            if (prop.Type.IsGuid() && prop.DeclaredName != "Id" && prop.DeclaredName.Contains("Id"))
            {
                var name = prop.DeclaredName.Replace("Id", "");
                var entity = solution.GetAggregatedRootByShortName(name);

                if (entity is not null)
                {
                    AddForeignProperty(factory, entity, body, prop);
                }
            }
        }

        return body;
    }

    private void AddForeignProperty(CSharpElementFactory factory, IClass entity, IBlock body,
        IPropertyDeclaration propertyDeclaration)
    {
        var name = entity.GetClrName();
        var statement = factory.CreateStatement(
            $"builder.HasOne<{name.ShortName}>().WithMany().HasForeignKey(x => x.{propertyDeclaration.DeclaredName});");
        body.AddStatementBefore(statement, null);
        // The entity may live in another namespace, so its namespace is recorded for AddImports.
        _namespacesToImport.Add(entity.GetContainingNamespace());
    }

    private void AddEnumStatements(CSharpElementFactory factory, IBlock body, IPropertyDeclaration propertyDeclaration)
    {
        // Maps the owned type's Value member to a column named after the property itself.
        var statement = factory.CreateStatement(
            $"builder.OwnsOne(x => x.{propertyDeclaration.DeclaredName}, o =>\r\n      o.Property(x => x.Value).HasColumnName(\"{propertyDeclaration.DeclaredName}\"));");
        body.AddStatementBefore(statement, null);
    }

    private void AddValueObjectStatements(CSharpElementFactory factory, IBlock body, IPropertyDeclaration propertyDeclaration)
    {
        var statement = factory.CreateStatement($"builder.OwnsOne(x => x.{propertyDeclaration.DeclaredName});");
        body.AddStatementBefore(statement, null);
    }

    private FileGenerationResult GetConfiguration()
    {
        // First throws if no PSI module belongs to the project named by InfrastructureProject.
        var module = solution.GetPsiServices().Modules.GetModules()
            .First(x => x.ContainingProjectModule?.Name == settings.InfrastructureProject);

        var factory = CSharpElementFactory.GetInstance(module);
        var configurationFullName = settings.ConfigurationImplNamespace + "." + ConfigurationName;
        var configuration = solution.GetClass(configurationFullName);

        if (configuration is not null)
        {
            var sourceFile = configuration.GetSingleOrDefaultSourceFile();

            // The existing file is parsed from its document text, and the source file is kept in
            // the result so the caller can tell an update from a new file.
            var file = factory.CreateFile(sourceFile?.Document.GetText());

            return new FileGenerationResult(file, sourceFile);
        }

        // A new file gets the configuration namespace, a class implementing
        // IEntityTypeConfiguration for the entity, and usings for EF Core and the entity's own
        // namespace.
        var newFile = factory.CreateFile(
            $"namespace {settings.ConfigurationImplNamespace};\r\n\r\npublic class {ConfigurationName} : IEntityTypeConfiguration<{@class.DeclaredName}>\r\n{{\r\n}}");

        newFile.AddImport(factory.CreateUsingDirective("Microsoft.EntityFrameworkCore"));
        newFile.AddImport(factory.CreateUsingDirective("Microsoft.EntityFrameworkCore.Metadata.Builders"));
        newFile.AddImport(
            factory.CreateUsingDirective(@class.GetContainingNamespaceDeclaration().DeclaredName));

        return new FileGenerationResult(newFile, null);
    }
}
