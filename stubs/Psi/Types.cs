// Stand-in for Rider's SDK (not the real SDK): types, declared elements and type lookup that src/ calls. See README.md.
using System.Reflection;
using JetBrains.Metadata.Reader.API;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JetBrains.Metadata.Reader.API
{
    public interface IClrTypeName
    {
        string FullName { get; }
        string ShortName { get; }
        string GetNamespaceName();
    }

    public sealed class ClrTypeName(string fullName) : IClrTypeName
    {
        public string FullName { get; } = fullName;
        public string ShortName => FullName[(FullName.LastIndexOf('.') + 1)..].Split('`')[0];
        public string GetNamespaceName() => FullName.Contains('.') ? FullName[..FullName.LastIndexOf('.')] : "";
    }
}

namespace JetBrains.ReSharper.Psi
{
    public enum AccessRights { PUBLIC, INTERNAL, PROTECTED, PRIVATE }
    public enum AccessorKind { GETTER, SETTER }
    public enum ParameterKind { VALUE }
    public enum NullableAnnotation { NotAnnotated, Annotated }

    public interface IResolveContext { }

    public interface INamespace
    {
        string QualifiedName { get; }
    }

    internal sealed record Namespace(string QualifiedName) : INamespace;

    public interface IDeclaredElement
    {
        string ShortName { get; }
    }

    public interface IProperty : IDeclaredElement { IType ReturnType { get; } }
    public interface IMethod : IDeclaredElement { bool IsStatic { get; } }
    public interface IField : IDeclaredElement { }
    public interface IParameter : IDeclaredElement { }

    /// <summary>The element of a property, method, field or parameter declaration.</summary>
    internal sealed class MemberElement(string shortName, IType returnType, bool isStatic) : IProperty, IMethod, IField, IParameter
    {
        public string ShortName { get; } = shortName;
        public IType ReturnType { get; } = returnType;
        public bool IsStatic { get; } = isStatic;
    }

    public interface ITypeElement : IDeclaredElement
    {
        IPsiModule Module { get; }
        IClrTypeName GetClrName();
        IEnumerable<IDeclaredType> GetSuperTypes();
        INamespace GetContainingNamespace();
        IPsiSourceFile GetSingleOrDefaultSourceFile();
        IList<IDeclaration> GetDeclarations();
        IDeclaration GetSingleDeclaration();
    }

    public interface IClass : ITypeElement
    {
        IDeclaredType GetSuperClass();
        IDeclaredType GetBaseClassType();
    }

    public interface IInterface : ITypeElement { }

    /// <summary>A class or interface declared in the solution's sources (or in a tree made by the element factory).</summary>
    internal class SourceTypeElement(ClassLikeNode declaration) : ITypeElement
    {
        public ClassLikeNode Declaration { get; } = declaration;
        public string ShortName => Declaration.DeclaredName;
        public IPsiModule Module => Declaration.GetPsiModule();
        public IClrTypeName GetClrName() => new ClrTypeName(Declaration.CLRName);
        public IEnumerable<IDeclaredType> GetSuperTypes() => Declaration.SuperTypes;
        public INamespace GetContainingNamespace() => new Namespace(new ClrTypeName(Declaration.CLRName).GetNamespaceName());
        public IPsiSourceFile GetSingleOrDefaultSourceFile() => Declaration.GetSourceFile();
        public IList<IDeclaration> GetDeclarations() => new List<IDeclaration> { Declaration };
        public IDeclaration GetSingleDeclaration() => Declaration;
        public IDeclaredType GetSuperClass() => Declaration.SuperTypes.FirstOrDefault(t => t.GetTypeElement() is IClass);
        public IDeclaredType GetBaseClassType() => GetSuperClass();
    }

    internal sealed class SourceClass(ClassLikeNode declaration) : SourceTypeElement(declaration), IClass;
    internal sealed class SourceInterface(ClassLikeNode declaration) : SourceTypeElement(declaration), IInterface;

    /// <summary>A type of an assembly loaded in the host process.</summary>
    internal class LibraryTypeElement(Type type, IPsiModule module) : ITypeElement
    {
        public Type Type { get; } = type;
        public string ShortName => Type.Name.Split('`')[0];
        public IPsiModule Module { get; } = module;
        public IClrTypeName GetClrName() => new ClrTypeName(Type.FullName);
        /// <summary>
        /// Super types of a library type are made with no type arguments, and generic ones point at
        /// their definition, so IEnumerable&lt;string&gt; comes back as the open IEnumerable`1. The
        /// real SDK keeps each super type's type arguments.
        /// </summary>
        public IEnumerable<IDeclaredType> GetSuperTypes() =>
            new[] { Type.BaseType }.Where(t => t != null).Concat(Type.GetInterfaces())
                .Select(t => (IDeclaredType)new DeclaredType(Create(t.IsGenericType ? t.GetGenericTypeDefinition() : t, Module), t.Name, []));
        public INamespace GetContainingNamespace() => new Namespace(Type.Namespace);
        public IPsiSourceFile GetSingleOrDefaultSourceFile() => null;
        public IList<IDeclaration> GetDeclarations() => new List<IDeclaration>();
        public IDeclaration GetSingleDeclaration() => null;
        public IDeclaredType GetSuperClass() => GetSuperTypes().FirstOrDefault(t => t.GetTypeElement() is IClass);
        public IDeclaredType GetBaseClassType() => GetSuperClass();

        public static ITypeElement Create(Type type, IPsiModule module) =>
            type.IsInterface ? new LibraryInterface(type, module)
            : type.IsClass ? new LibraryClass(type, module)
            : new LibraryTypeElement(type, module);
    }

    internal sealed class LibraryClass(Type type, IPsiModule module) : LibraryTypeElement(type, module), IClass;
    internal sealed class LibraryInterface(Type type, IPsiModule module) : LibraryTypeElement(type, module), IInterface;

    public sealed class TypeElementInstance<T>(T element)
    {
        public T Element { get; } = element;
    }

    public interface IType
    {
        NullableAnnotation NullableAnnotation { get; }
        string GetPresentableName(CSharpLanguage language);
    }

    public interface IDeclaredType : IType
    {
        IClrTypeName GetClrName();
        ITypeElement GetTypeElement();
    }

    public interface IArrayType : IType
    {
        IType ElementType { get; }
    }

    /// <summary>A named type. With no type element it is a type that resolved to nothing and prints as written.</summary>
    internal sealed class DeclaredType(ITypeElement element, string written, IType[] typeArguments,
        NullableAnnotation annotation = NullableAnnotation.NotAnnotated) : IDeclaredType
    {
        /// <summary>
        /// Only these seven CLR names print as C# keywords in this stub. System.Char, System.Byte
        /// and the other predefined types print their short names here, whereas the real SDK's C#
        /// presentation uses every keyword.
        /// </summary>
        internal static readonly Dictionary<string, string> Keywords = new()
        {
            ["System.String"] = "string", ["System.Int32"] = "int", ["System.Int64"] = "long",
            ["System.Boolean"] = "bool", ["System.Double"] = "double", ["System.Decimal"] = "decimal", ["System.Object"] = "object",
        };

        public NullableAnnotation NullableAnnotation { get; } = annotation;
        public ITypeElement GetTypeElement() => element;
        public IClrTypeName GetClrName() => element?.GetClrName() ?? new ClrTypeName(written);

        public string GetPresentableName(CSharpLanguage language)
        {
            if (element == null) return written;
            var name = Keywords.TryGetValue(element.GetClrName().FullName, out var keyword) ? keyword : element.ShortName;
            if (typeArguments.Length > 0) name += "<" + string.Join(", ", typeArguments.Select(t => t.GetPresentableName(language))) + ">";
            return NullableAnnotation == NullableAnnotation.Annotated ? name + "?" : name;
        }
    }

    internal sealed class ArrayType(IType elementType, int rank, NullableAnnotation annotation = NullableAnnotation.NotAnnotated) : IArrayType
    {
        public IType ElementType { get; } = elementType;
        public NullableAnnotation NullableAnnotation { get; } = annotation;
        public string GetPresentableName(CSharpLanguage language) =>
            ElementType.GetPresentableName(language) + "[" + new string(',', rank - 1) + "]" + (NullableAnnotation == NullableAnnotation.Annotated ? "?" : "");
    }

    public static class TypeFactory
    {
        public static IDeclaredType CreateTypeByCLRName(string clrName, IPsiModule module) =>
            new DeclaredType(Symbols.FindByClrName(module, clrName), clrName, []);

        public static IDeclaredType CreateTypeByCLRName(IClrTypeName clrName, IPsiModule module) =>
            CreateTypeByCLRName(clrName.FullName, module);

        public static IDeclaredType CreateType(ITypeElement element, IType[] typeArguments) =>
            new DeclaredType(element, element?.ShortName, typeArguments);

        public static IArrayType CreateArrayType(IType elementType, int rank) => new ArrayType(elementType, rank);
    }

    public static class TypesUtil
    {
        public static IDeclaredType GetScalarType(this IType type) => type is IArrayType array ? array.ElementType.GetScalarType() : type as IDeclaredType;
        public static bool IsClassType(this IType type) => (type as IDeclaredType)?.GetTypeElement() is IClass;
        public static bool IsInterfaceType(this IType type) => (type as IDeclaredType)?.GetTypeElement() is IInterface;
        public static bool IsGuid(this IType type) => (type as IDeclaredType)?.GetTypeElement()?.GetClrName().FullName == "System.Guid";
        public static IClass GetClassType(IType type) => (type as IDeclaredType)?.GetTypeElement() as IClass;
    }

    /// <summary>Finds type elements: the solution's sources first, then the assemblies the host process can load.</summary>
    internal static class Symbols
    {
        private static readonly Lazy<Dictionary<string, Type>> LibraryTypes = new(() =>
        {
            var types = new Dictionary<string, Type>();
            var paths = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator);
            foreach (var path in paths.Where(p => p.EndsWith(".dll")))
            {
                try
                {
                    foreach (var type in Assembly.Load(AssemblyName.GetAssemblyName(path)).GetExportedTypes())
                        if (type.FullName != null && !type.FullName.Contains('+')) types.TryAdd(type.FullName, type);
                }
                catch (Exception e) when (e is BadImageFormatException or FileLoadException or FileNotFoundException or TypeLoadException) { }
            }
            return types;
        });

        /// <summary>
        /// Library types come only from the host process's trusted platform assemblies, with nested
        /// types left out, not from the module's references as in the real SDK. A type the module
        /// references but the host can't load resolves to null here.
        /// </summary>
        public static ITypeElement FindByClrName(IPsiModule module, string clrName)
        {
            var source = (module as PsiModule)?.Solution.SourceTypes().FirstOrDefault(t => t.CLRName == clrName);
            if (source != null) return source.DeclaredElement;
            return LibraryTypes.Value.TryGetValue(clrName, out var type) ? LibraryTypeElement.Create(type, module) : null;
        }

        /// <summary>Resolves a type as written at a node: its namespaces from the innermost out, then its file's usings, then the global namespace.</summary>
        public static IType Resolve(string text, ITreeNode context) => Resolve(SyntaxFactory.ParseTypeName(text), context);

        private static IType Resolve(TypeSyntax syntax, ITreeNode context)
        {
            switch (syntax)
            {
                case NullableTypeSyntax nullable:
                    var inner = Resolve(nullable.ElementType, context);
                    return inner is DeclaredType d
                        ? new DeclaredType(d.GetTypeElement(), syntax.ToString(), TypeArguments(nullable.ElementType, context), NullableAnnotation.Annotated)
                        : new ArrayType(((IArrayType)inner).ElementType, 1, NullableAnnotation.Annotated);
                case ArrayTypeSyntax array:
                    // Only the first rank specifier is read, so a jagged type such as int[][]
                    // becomes a one-dimensional array of int; the real SDK keeps every level.
                    return new ArrayType(Resolve(array.ElementType, context), array.RankSpecifiers[0].Rank);
                case PredefinedTypeSyntax predefined:
                    // A keyword missing from the table, such as char or float, resolves to no
                    // element here and prints as written; the real SDK resolves every predefined
                    // type.
                    var clr = DeclaredType.Keywords.FirstOrDefault(k => k.Value == predefined.Keyword.Text).Key;
                    return new DeclaredType(clr == null ? null : FindByClrName(context.GetPsiModule(), clr), syntax.ToString(), []);
                case NameSyntax name:
                    var arity = name is GenericNameSyntax g ? g.Arity : name is QualifiedNameSyntax { Right: GenericNameSyntax qg } ? qg.Arity : 0;
                    var plain = name is QualifiedNameSyntax q ? q.Left + "." + q.Right.Identifier.Text : ((SimpleNameSyntax)name).Identifier.Text;
                    var clrName = arity > 0 ? $"{plain}`{arity}" : plain;
                    var element = Scopes(context).Select(s => FindByClrName(context.GetPsiModule(), s + clrName)).FirstOrDefault(e => e != null);
                    return new DeclaredType(element, syntax.ToString(), TypeArguments(name, context));
                default:
                    return new DeclaredType(null, syntax.ToString(), []);
            }
        }

        private static IType[] TypeArguments(TypeSyntax name, ITreeNode context)
        {
            var generic = name as GenericNameSyntax ?? (name as QualifiedNameSyntax)?.Right as GenericNameSyntax;
            return generic?.TypeArgumentList.Arguments.Select(a => Resolve(a, context)).ToArray() ?? [];
        }

        internal static IEnumerable<string> Scopes(ITreeNode context)
        {
            var enclosing = string.Join(".", context.ContainingNodes<NamespaceNode>(true).Reverse().Select(n => n.DeclaredName));
            for (var name = enclosing; name.Length > 0; name = name.Contains('.') ? name[..name.LastIndexOf('.')] : "")
                yield return name + ".";
            var root = context;
            while (root.Parent != null) root = root.Parent;
            if (root is ICSharpFile file)
                foreach (var directive in file.GetEffectiveUsingDirectives().OfType<IUsingSymbolDirective>())
                    yield return directive.ImportedSymbolName.QualifiedName + ".";
            foreach (var implicitUsing in (context.GetPsiModule() as PsiModule)?.ImplicitUsings ?? [])
                yield return implicitUsing + ".";
            yield return "";
        }
    }
}

namespace JetBrains.ReSharper.Psi.Util
{
    public static class TypeExtensions
    {
        public static TypeElementInstance<IClass> GetClassTypeInstance(this IType type) =>
            (type as IDeclaredType)?.GetTypeElement() is IClass c ? new TypeElementInstance<IClass>(c) : null;
    }
}

namespace JetBrains.ReSharper.Psi.CSharp
{
    using JetBrains.ReSharper.Psi.Modules;

    public sealed class CSharpLanguage
    {
        public static readonly CSharpLanguage Instance = new();
    }

    public static class CSharpTypeFactory
    {
        public static IType CreateType(string text, IPsiModule module) => Symbols.Resolve(text, new FileNode { Module = module });
    }
}

namespace JetBrains.EntityFramework.Features.Util
{
    using JetBrains.ReSharper.Psi;

    public static class TypeElementExtensions
    {
        public static string GetTypeElementQualifiedName(this ITypeElement element) => element.GetClrName().FullName;
    }
}
