/*
 * Generates a repository interface and an Entity Framework Core adapter class for an entity class,
 * adding only the methods whose flags are set. Both public methods first make sure the configured
 * DbContext has a DbSet for the entity, writing the DbContext file back if a property was added.
 * Under a read lock they then parse either the existing file's text or a template into a new PSI
 * file and add the chosen members to it. They return a FileGenerationResult that pairs that file
 * with the existing source file, or with null for a new file, and they leave saving to the caller.
 */
using System;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Resources.Shell;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.File;

namespace StarterKitDevelopment.CreateRepository
{
    public class RepositoryImplFactory
    {
        private readonly IClassDeclaration _class;
        private readonly CodeGenSettings _codeGenSettings;
        private readonly ISolution _solution;
        private readonly bool _byIdIncluded;
        private readonly bool _addIncluded;
        private readonly bool _getAllIncluded;

        /// <summary>
        /// Used both for the DbContext existence check and in the generated member access code.
        /// </summary>
        private string DbSetName => StringUtil.Pluralize(_class.DeclaredName);
        /// <summary>
        /// For an entity Order this gives OrderRepositoryAdapter, and InterfaceName gives
        /// IOrderRepository.
        /// </summary>
        private string ImplName => _class.NameIdentifier!.Name + "RepositoryAdapter";
        private string InterfaceName => $"I{_class.NameIdentifier!.Name}Repository";

        public RepositoryImplFactory(IClassDeclaration @class, CodeGenSettings codeGenSettings, bool byIdIncluded, bool addIncluded, bool getAllIncluded, ISolution solution)
        {
            _class = @class;
            _codeGenSettings = codeGenSettings;
            _byIdIncluded = byIdIncluded;
            _addIncluded = addIncluded;
            _getAllIncluded = getAllIncluded;
            _solution = solution;
        }

        public FileGenerationResult CreateInterface()
        {
            // Runs before the read lock is taken, and may save the DbContext file on its own.
            EnsureDbSetExists();

            using var _ = ReadLockCookie.Create();

            var factory = CSharpElementFactory.GetInstance(_class.GetPsiModule());

            var result = GetInterfaceFile(factory);

            // The first interface in the parsed file becomes the target, whether the file came
            // from an existing source or from the template.
            var interfaceDeclaration = result.File.Descendants<IInterfaceDeclaration>().First();

            var interfacePsiFactory = CSharpElementFactory.GetInstance(interfaceDeclaration);

            if (_byIdIncluded)
            {
                // $0 is bound to the entity's declared element, so an entity Order yields
                // Task<Order> ByIdAsync(Guid id).
                var byIdMethod = (IMethodDeclaration)interfacePsiFactory.CreateTypeMemberDeclaration("Task<$0> ByIdAsync(Guid id);", _class.DeclaredElement);
                interfaceDeclaration.AddOrReplaceMethodDeclaration(byIdMethod);
            }

            if (_addIncluded)
            {
                var addMethod = (IMethodDeclaration)interfacePsiFactory.CreateTypeMemberDeclaration("Task<$0> AddAsync($0 entity);", _class.DeclaredElement);
                interfaceDeclaration.AddOrReplaceMethodDeclaration(addMethod);
            }

            if (_getAllIncluded)
            {
                // Passing null for ids, the default, is meant to return every entity.
                var getAllMethod = (IMethodDeclaration)interfacePsiFactory.CreateTypeMemberDeclaration("Task<$0[]> GetAllAsync(IEnumerable<Guid>? ids = null);", _class.DeclaredElement);
                interfaceDeclaration.AddOrReplaceMethodDeclaration(getAllMethod);
            }

            return result;
        }

        private FileGenerationResult GetInterfaceFile(CSharpElementFactory factory)
        {
            // The interface is looked up in the entity's own namespace; if the entity has no
            // containing namespace, the name starts with '.'.
            var existingInterface = _solution.GetInterface(_class.GetContainingNamespaceDeclaration()?.DeclaredName + '.' + InterfaceName);

            var template =
            #region
                $@"namespace {_class.GetContainingNamespaceDeclaration()?.DeclaredName};

public interface {InterfaceName}
{{
}}";
            #endregion

            var sourceFile = existingInterface?.GetSingleOrDefaultSourceFile();
            // When the interface already exists, its current document text is parsed instead of
            // the template, so its existing members are kept.
            return new FileGenerationResult(factory.CreateFile(sourceFile?.Document.GetText() ?? template), sourceFile);
        }

        private FileGenerationResult GetImplFile(CSharpElementFactory factory)
        {
            // Unlike the interface, the adapter lives in the namespace configured by
            // RepositoryImplNamespace.
            var existingImpl = _solution.GetClass($"{_codeGenSettings.RepositoryImplNamespace}.{ImplName}");

            if (existingImpl != null)
            {
                var sourceFile = existingImpl.GetSingleOrDefaultSourceFile();
                var file = factory.CreateFile(existingImpl.GetSingleOrDefaultSourceFile().Document.GetText());
                return new FileGenerationResult(file, sourceFile);
            }

            var template =
            #region
        $@"namespace {_codeGenSettings.RepositoryImplNamespace};

internal class {ImplName} : {InterfaceName}
{{

}}
";
            #endregion

            var newFile = factory.CreateFile(template);

            // Only a new file gets these imports: Entity Framework Core for ToArrayAsync, and the
            // entity's namespace for the interface and entity types.
            newFile.AddImport(factory.CreateUsingDirective("Microsoft.EntityFrameworkCore"));
            newFile.AddImport(factory.CreateUsingDirective(_class.GetContainingNamespaceDeclaration()?.DeclaredName));
            return new FileGenerationResult(newFile, null);
        }

        public FileGenerationResult CreateImplementation()
        {
            EnsureDbSetExists();

            using var _ = ReadLockCookie.Create();

            // The PSI module is picked by the InfrastructureProject name; First throws if no
            // module's containing project has that name.
            var psiModule = _solution.GetPsiServices().Modules.GetModules().First(x => x.ContainingProjectModule?.Name == _codeGenSettings.InfrastructureProject);

            var psiFactory = CSharpElementFactory.GetInstance(psiModule);

            var result = GetImplFile(psiFactory);

            var classDeclaration = result.File.Descendants<IClassDeclaration>().First();

            var implPsiFactory = CSharpElementFactory.GetInstance(result.File);

            var constructor = implPsiFactory.CreateConstructorDeclaration();
            constructor.SetName(ImplName);
            constructor.SetAccessRights(AccessRights.PUBLIC);

            // The DbContext type from settings is shared by the field and the constructor
            // parameter.
            var dbContextType = TypeFactory.CreateTypeByCLRName(_codeGenSettings.DbContext.GetClrName(), _codeGenSettings.DbContext.Module);

            var field = implPsiFactory.CreateFieldDeclaration(dbContextType, "_dbContext");
            field.SetReadonly(true);
            field.SetAccessRights(AccessRights.PRIVATE);

            classDeclaration.AddOrReplaceFieldDeclaration(field);

            var constructorParameter = constructor.AddParameterDeclarationBefore(ParameterKind.VALUE, dbContextType, "dbContext", null);
            // Binding $0 and $1 to the declared elements produces _dbContext = dbContext; as the
            // constructor's only statement.
            var statement = implPsiFactory.CreateStatement("$0 = $1;", field.DeclaredElement, constructorParameter.DeclaredElement);
            constructor.Body.AddStatementBefore(statement, null);

            classDeclaration.AddOrReplaceConstructorDeclaration(constructor);

            if (_byIdIncluded)
            {
                // In the $$ raw string, {{DbSetName}} is interpolated, single braces stay literal,
                // and $0 and $1 become the entity type and the _dbContext field. A missing key
                // becomes an InvalidOperationException that reports the id.
                var byIdMethod =
                    (IMethodDeclaration)implPsiFactory.CreateTypeMemberDeclaration(
                        $$"""
                         public async Task<$0> ByIdAsync(Guid id)
                         {
                             return await $1.{{DbSetName}}.FindAsync(id) ?? throw new InvalidOperationException($"Entity not found. Id = {id}");
                         }
                         """, _class.DeclaredElement, field.DeclaredElement);

                classDeclaration.AddOrReplaceMethodDeclaration(byIdMethod);
            }

            if (_addIncluded)
            {
                // The generated method only adds the entity to the set and returns the same
                // instance; it does not call SaveChanges.
                var addMethod = (IMethodDeclaration)implPsiFactory.CreateTypeMemberDeclaration(
                    $$"""
                     public async Task<$0> AddAsync($0 entity)
                     {
                         await $1.{{DbSetName}}.AddAsync(entity);
                         return entity;
                     }
                     """, _class.DeclaredElement, field.DeclaredElement);

                classDeclaration.AddOrReplaceMethodDeclaration(addMethod);
            }

            if (_getAllIncluded)
            {
                // With ids set, the generated query filters on x.Id, so the entity must expose an
                // Id property for the generated code to compile.
                var getAllMethod = (IMethodDeclaration)implPsiFactory.CreateTypeMemberDeclaration(
                    $$"""
                     public async Task<$0[]> GetAllAsync(IEnumerable<Guid>? ids = null)
                     {
                         var queryable = $1.{{DbSetName}}.AsQueryable();
                         
                         if (ids != null)
                         {
                             queryable = queryable.Where(x => ids.Contains(x.Id));
                         }
                             
                         return await queryable.ToArrayAsync();
                     }
                     """, _class.DeclaredElement, field.DeclaredElement);

                classDeclaration.AddOrReplaceMethodDeclaration(getAllMethod);
            }

            return result;
        }

        /// <summary>
        /// Parses the DbContext source text into a separate PSI file, adds a DbSet property if none
        /// exists, and saves that file back to the DbContext's original location.
        /// </summary>
        private void EnsureDbSetExists()
        {
            var factory = CSharpElementFactory.GetInstance(_codeGenSettings.DbContext.Module);
            var classFactory = CSharpElementFactory.GetInstance(_class);
            // The DbContext from settings is assumed to have a source file, as shown by the
            // null-forgiving operator.
            var source = _codeGenSettings.DbContext.GetSingleOrDefaultSourceFile()!;
            var file = factory.CreateFile(source.Document.GetText());
            var dbContext = file.Descendants<IClassDeclaration>().First()!;
            var dbsetType = TypeFactory.CreateTypeByCLRName(_class.CLRName, _class.GetPsiModule());

            // The match is on property name only, ignoring its type; when a match is found,
            // nothing is imported or saved.
            if (dbContext.PropertyDeclarations.Any(x => x.DeclaredName == DbSetName))
                return;

            // A using for the entity's namespace, so that DbSet<Entity> resolves inside the
            // DbContext file.
            file.AddImport(classFactory.CreateUsingDirective(_class.GetContainingNamespaceDeclaration()?.DeclaredName));

            var setProp = (IPropertyDeclaration)factory.CreateTypeMemberDeclaration($"public DbSet<$0> {DbSetName} {{ get; set; }}", dbsetType);
            dbContext.AddClassMemberDeclaration(setProp);
            var newResult = new FileGenerationResult(file, source);
            var fileProcessor = new FileProcessor();
            fileProcessor.Save(newResult, _solution, source.GetLocation());
        }
    }
}
