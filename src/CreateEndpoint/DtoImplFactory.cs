/*
 * Builds the DTO class for a given class declaration in a "Dtos" sub-namespace of the parent
 * namespace. CreateImplementation asks GetDto for the file. If the solution already has the DTO
 * class, its document text is re-parsed into a new file. Otherwise a skeleton file is made that
 * imports the source class's namespace. Only a new file gets copied properties and a constructor,
 * and AddProps must run first because the constructor assigns every property the DTO has at that
 * point.
 */
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.File;

namespace StarterKitDevelopment.CreateEndpoint;

public class DtoImplFactory
{
    private readonly IClassDeclaration _class;
    private readonly CodeGenSettings _settings;
    private readonly ISolution _solution;
    private readonly string _parentNamespace;
    private CSharpElementFactory _factory;
    private string ClassName => _class.DeclaredName;
    private string DtoName => $"{ClassName}Dto";
    /// <summary>
    /// Created on first use from the source class's context, and then reused for every element this
    /// instance builds.
    /// </summary>
    private CSharpElementFactory Factory => _factory ??= CSharpElementFactory.GetInstance(_class);

    public DtoImplFactory(IClassDeclaration @class, CodeGenSettings settings, ISolution solution,
        string parentNamespace)
    {
        _class = @class;
        _settings = settings;
        _solution = solution;
        _parentNamespace = parentNamespace;
    }

    public FileGenerationResult CreateImplementation()
    {
        var result = GetDto();
        // Takes the first class declared in the file; for a new file that is the skeleton DTO
        // class.
        var dto = result.File.Descendants<IClassDeclaration>().First();
        if (result.IsNew)
        {
            AddProps(dto);
            AddConstructor(dto);
        }

        return result;
    }

    private FileGenerationResult GetDto()
    {
        var dtoNamespace = $"{_parentNamespace}.Dtos";
        // For a parent namespace App.Orders and a class Order, this is App.Orders.Dtos.OrderDto.
        var dtoClassName = $"{dtoNamespace}.{DtoName}";
        var dtoClass = _solution.GetClass(dtoClassName);

        if (dtoClass is not null)
        {
            var sourceFile = dtoClass.GetSingleOrDefaultSourceFile();
            return new FileGenerationResult(Factory.CreateFile(sourceFile.Document.GetText()), sourceFile);
        }

        ICSharpFile newDtoFile = Factory.CreateFile($"namespace {dtoNamespace};\r\n\r\npublic class {DtoName}\r\n{{\r\n}}");
        newDtoFile.AddImport(Factory.CreateUsingDirective(_class.GetContainingNamespaceDeclaration()!.DeclaredName));
        return new FileGenerationResult(newDtoFile, null);
    }

    private void AddProps(IClassDeclaration dto)
    {
        var properties = _class.PropertyDeclarations
            .Where(x => x.DeclaredName != "Events");

        foreach (var prop in properties)
        {
            var newProp = prop.Copy();
            var setter = newProp.AccessorDeclarations
                .FirstOrDefault(x => x.CSharpKind is CSharpAccessorKind.SETTER or CSharpAccessorKind.INIT);
            // A property with neither a setter nor an init accessor, e.g. a get-only or an
            // expression-bodied one, is not copied.
            if (setter is null) continue;
            // The copy keeps only its getter, so the DTO can set the property only inside its
            // constructor.
            newProp.RemoveAccessorDeclaration(setter);
            // A property whose name is already in the DTO is not added a second time.
            if (!dto.PropertyDeclarations.Any(x => x.DeclaredName == newProp.DeclaredName))
            {
                dto.AddClassMemberDeclarationBefore(newProp, null);
            }
        }
    }

    private void AddConstructor(IClassDeclaration dto)
    {
        var objName = _class.DeclaredName.PascalToCamel();
        var ctor = Factory.CreateTypeMemberDeclaration($"public {DtoName}({_class.DeclaredName} {objName})");
        var ctorBody = Factory.CreateEmptyBlock();
        foreach (var propertyDeclaration in dto.PropertyDeclarations)
        {
            // Each statement copies one property's value from the constructor parameter.
            var stmt = Factory.CreateStatement(
                $"{propertyDeclaration.DeclaredName} = {objName}.{propertyDeclaration.DeclaredName};");
            ctorBody.AddStatementBefore(stmt, null);
        }

        ctor.SetCodeBody(ctorBody);
        dto.AddOrReplaceConstructorDeclaration((IConstructorDeclaration)ctor);
    }
}
