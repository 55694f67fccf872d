using System;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.CSharp.Util;
using JetBrains.ReSharper.Psi.ExtensionsAPI.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Psi.Util;

namespace StarterKitDevelopment.Common
{
    public static class SolutionExtensions
    {
        /// <summary>
        /// Among all classes with this short name, returns the first whose super types include the
        /// aggregate root named in CodeGenSettings, or null when none match.
        /// </summary>
        public static IClass GetAggregatedRootByShortName(this ISolution solution, string name)
        {
            var settings = solution.GetComponent<CodeGenSettings>();
            var aggregatedRootClass = solution.GetComponent<ISymbolCache>()
                .GetSymbolScope(LibrarySymbolScope.FULL, false)
                .GetElementsByShortName(name)
                .OfType<IClass>()
                .FirstOrDefault(x => x.GetSuperTypes().Any(t => t.GetClrName().FullName == settings.AggregatedRootFullyQualifiedName));
            return aggregatedRootClass;
        }

        /// <summary>
        /// Expects a full CLR name; a type that is not a class gives null through the as cast.
        /// </summary>
        public static IClass GetClass(this ISolution solution, string name)
        {
            var symbolScope = solution.GetComponent<ISymbolCache>().GetSymbolScope(LibrarySymbolScope.FULL, false);
            var typeElement = symbolScope.GetTypeElementByCLRName(name);
            return typeElement as IClass;
        }

        public static IInterface GetInterface(this ISolution solution, string name)
        {
            var symbolScope = solution.GetComponent<ISymbolCache>().GetSymbolScope(LibrarySymbolScope.FULL, false);
            var typeElement = symbolScope.GetTypeElementByCLRName(name);
            return typeElement as IInterface;
        }
    }

    public static class PropertyDeclarationExtensions
    {
        /// <summary>
        /// Compares only the immediate base class of the property's type; the null-conditional
        /// chain turns a non-class type or a missing base into null before the comparison.
        /// </summary>
        public static bool HasSuperType( this IPropertyDeclaration propertyDeclaration, string typeName)
        {
            var type = TypesUtil.GetClassType(propertyDeclaration.Type);
            return type?.GetSuperClass()?.GetClrName().FullName == typeName;
        }
    }
    
    public static class CSharpFileExtensions
    {
        /// <summary>
        /// Only symbol-import directives are checked, with an exact match, so "System" does not
        /// match "System.Linq".
        /// </summary>
        public static bool UsingDirectivesHasNamespace(this ICSharpFile file, string @namespace) =>
            file.GetEffectiveUsingDirectives().OfType<IUsingSymbolDirective>().Any(x => x.ImportedSymbolName.QualifiedName == @namespace);
    }

    public static class CSharpElementFactoryExtensions
    {
        /// <summary>
        /// For name Create and an Order class this parses "public Order Create() {}".
        /// </summary>
        public static IMethodDeclaration CreateMethodDeclaration(this CSharpElementFactory factory, string name, ITypeDeclaration returnValue)
            => (IMethodDeclaration) factory.CreateTypeMemberDeclaration($"public {returnValue.DeclaredName} {name}() {{}}");

        /// <summary>
        /// Each declaration's name becomes an argument, so declarations a and b give "new(a, b);".
        /// </summary>
        public static ICSharpStatement CreateConstructorInvocationStatement<T>(this CSharpElementFactory factory, params T[] @params)
            where T : IDeclaration
        {
            var args = @params.Select(x => x.DeclaredName).ToArray();
            return factory.CreateConstructorInvocationStatement(args);
        }

        /// <summary>
        /// With no strings the result is "new();".
        /// </summary>
        public static ICSharpStatement CreateConstructorInvocationStatement(this CSharpElementFactory factory, params string[] @params)
        {
            var args = string.Join(", ", @params);
            return factory.CreateStatement($"new({args});");
        }

        public static ICSharpStatement CreateReturnStatement(this CSharpElementFactory factory, ICSharpStatement statement)
        {
            // Pulls the expression out of the given statement and places it at the $0 placeholder.
            var expression = statement.GetStatementToExpressionConversion(false, false).ExtractExpressionFromStatement();
            return factory.CreateStatement("return $0;", expression);
        }
    }

    public static class ClassDeclarationExtensions
    {
        /// <summary>
        /// Only declared super types that are class types count.
        /// </summary>
        public static bool HasSuperType(this IClassDeclaration @class, string name)
            => @class.SuperTypes.Any(x => TypesUtil.IsClassType(x) && x.GetClrName().FullName == name);
                    
        public static bool HasInterface(this IClassDeclaration @class, string name)
            => @class.SuperTypes.Any(x => TypesUtil.IsInterfaceType(x) && x.GetClrName().FullName == name);

        /// <summary>
        /// Skips when a class super type of that name is already listed; otherwise the type is
        /// created in psiModule, or the class's own module when null.
        /// </summary>
        public static IClassDeclaration AddBaseType(this IClassDeclaration @class, string name, IPsiModule psiModule = null)
        {
            if (HasSuperType(@class, name)) return @class;

            @class.AddSuperInterface(TypeFactory.CreateTypeByCLRName(name, psiModule ?? @class.GetPsiModule()), true);
            return @class;
        }
        
        /// <summary>
        /// Sets the base class with no check for an existing one.
        /// </summary>
        public static IClassDeclaration AddBaseType(this IClassDeclaration @class, IDeclaredType type, IPsiModule psiModule = null)
        {
            @class.SetSuperClass(type);
            return @class;
        }
        
        public static IClassDeclaration AddMethod(this IClassDeclaration @class, IMethodDeclaration method)
        {
            // Inserting before the body's last child puts the method just above the closing brace.
            @class.Body.LastChild.AddChildBefore(method);
            return @class;
        }

        public static IClassDeclaration AddEmptyProtectedConstructor(this IClassDeclaration @class)
        {
            // Keeps repeated calls from adding a second protected parameterless constructor.
            if (HasEmptyProtectedConstructor(@class)) return @class;

            CreateProtectedEmptyConstructor(@class);
            return @class;
        }

        private static void CreateProtectedEmptyConstructor(this IClassDeclaration @class)
        {
            var factory = CSharpElementFactory.GetInstance(@class);
            var constructor = factory.CreateConstructorDeclaration();
            constructor.SetAccessRights(AccessRights.PROTECTED);
            constructor.SetName(@class.DeclaredName);
            @class.Body.LastChild.AddChildBefore(constructor);
        }

        private static bool HasEmptyProtectedConstructor(this IClassDeclaration @class)
        {
            return @class.ConstructorDeclarations.Any(IsEmptyProtectedConstructor);
        }

        /// <summary>
        /// Only access and parameter count are compared; the body is not inspected.
        /// </summary>
        private static bool IsEmptyProtectedConstructor(IConstructorDeclaration constructor)
            => constructor.GetAccessRights() == AccessRights.PROTECTED && constructor.ParameterDeclarations.Count == 0;

        public static void AddOrReplaceMethodDeclaration(this IClassLikeDeclaration @class, IMethodDeclaration method)
        {
            // Matching by name alone means that with overloads the first method of that name is
            // replaced, whatever its parameters.
            var existing = @class.MethodDeclarations.FirstOrDefault(x => x.DeclaredName == method.DeclaredName);
            if (existing != null)
            {
                @class.ReplaceClassMemberDeclaration(existing, method);
            }
            else
                @class.AddClassMemberDeclaration(method);
        }

        public static void AddOrReplaceConstructorDeclaration(this IClassLikeDeclaration @class, IConstructorDeclaration constructor)
        {
            // Name and access rights must both match, so a new public constructor replaces an
            // existing public one even with different parameters, while a protected one is added
            // beside it.
            var existing = @class.ConstructorDeclarations.FirstOrDefault(x => x.DeclaredName == constructor.DeclaredName && x.GetAccessRights() == constructor.GetAccessRights());
            if (existing != null)
            {
                @class.ReplaceClassMemberDeclaration(existing, constructor);
            }
            else
                @class.AddClassMemberDeclaration(constructor);
        }

        public static void AddOrReplaceFieldDeclaration(this IClassDeclaration @class, IFieldDeclaration field)
        {
            var existing = @class.FieldDeclarations.FirstOrDefault(x => x.DeclaredName == field.DeclaredName);
            if (existing != null)
            {
                @class.ReplaceClassMemberDeclaration(existing, field);
            }
            else
                @class.AddClassMemberDeclaration(field);
        }
    }
}
