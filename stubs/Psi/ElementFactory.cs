// Stand-in for Rider's SDK (not the real SDK): the C# element factory, parsing with Roslyn. See README.md.
using System.Text.RegularExpressions;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using Microsoft.CodeAnalysis.CSharp;

namespace JetBrains.ReSharper.Psi
{
    public sealed class ConstantValue
    {
        public object Value { get; private init; }
        public static ConstantValue String(string value, IPsiModule module) => new() { Value = value };
    }

    public sealed class AttributeValue(ConstantValue constantValue)
    {
        public ConstantValue ConstantValue { get; } = constantValue;
    }
}

namespace JetBrains.ReSharper.Psi.CSharp
{
    /// <summary>Parses the text it is given with Roslyn; "$0", "$1"… are replaced by the arguments first.</summary>
    public sealed class CSharpElementFactory
    {
        private readonly IPsiModule _module;

        private CSharpElementFactory(IPsiModule module) => _module = module;

        /// <summary>
        /// applyCodeFormatter is ignored and text is kept exactly as written, while the platform
        /// reformats created elements to the code style when it is true.
        /// </summary>
        public static CSharpElementFactory GetInstance(ITreeNode context, bool applyCodeFormatter = true) => new(context.GetPsiModule());
        public static CSharpElementFactory GetInstance(IPsiModule module, bool applyCodeFormatter = true) => new(module);

        private static string Format(string text, object[] args) =>
            Regex.Replace(text, @"\$(\d+)", m => args[int.Parse(m.Groups[1].Value)] switch
            {
                IType type => type.GetPresentableName(CSharpLanguage.Instance),
                IDeclaredElement element => element.ShortName,
                ITreeNode node => node.GetText().Trim(),
                var other => other?.ToString(),
            });

        private T Detach<T>(Node node)
        {
            node.Up?.Kids.Remove(node);
            node.Up = null;
            node.Role = null;
            node.Module = _module;
            return (T)(object)node;
        }

        public ICSharpFile CreateFile(string text, params object[] args) =>
            Detach<ICSharpFile>(Mirror.Build(SyntaxFactory.ParseCompilationUnit(Format(text, args))));

        public ICSharpTypeMemberDeclaration CreateTypeMemberDeclaration(string text, params object[] args) =>
            Detach<ICSharpTypeMemberDeclaration>(Mirror.Build(SyntaxFactory.ParseMemberDeclaration(Format(text, args))));

        public ICSharpStatement CreateStatement(string text, params object[] args) =>
            Detach<ICSharpStatement>(Mirror.Build(SyntaxFactory.ParseStatement(Format(text, args))));

        public ICSharpExpression CreateExpression(string text, params object[] args) =>
            Detach<ICSharpExpression>(Mirror.Build(SyntaxFactory.ParseExpression(Format(text, args))));

        private T Part<T>(ITreeNode parsed) => Detach<T>((Node)(object)parsed.Descendants<T>().First());

        public IUsingDirective CreateUsingDirective(string @namespace) => Part<IUsingDirective>(CreateFile($"using {@namespace};"));

        public IBlock CreateEmptyBlock() => (IBlock)CreateStatement("{}");

        public IConstructorDeclaration CreateConstructorDeclaration() =>
            (IConstructorDeclaration)CreateTypeMemberDeclaration("public Ctor()\n{\n}");

        public IPropertyDeclaration CreatePropertyDeclaration(IType type, string name)
        {
            var property = (IPropertyDeclaration)CreateTypeMemberDeclaration("$0 Name { }", type);
            property.SetName(name);
            return property;
        }

        public IFieldDeclaration CreateFieldDeclaration(IType type, string name) =>
            (IFieldDeclaration)CreateTypeMemberDeclaration("$0 $1;", type, name);

        public IAccessorDeclaration CreateAccessorDeclaration(AccessorKind kind, bool withBody) =>
            CreateAccessorDeclaration(kind == AccessorKind.GETTER ? CSharpAccessorKind.GETTER : CSharpAccessorKind.SETTER, withBody);

        public IAccessorDeclaration CreateAccessorDeclaration(CSharpAccessorKind kind, bool withBody)
        {
            // withBody is ignored and the accessor is always bodiless, where the platform creates
            // it with an empty body when withBody is true.
            var keyword = kind switch { CSharpAccessorKind.GETTER => "get", CSharpAccessorKind.INIT => "init", _ => "set" };
            return Part<IAccessorDeclaration>(CreateTypeMemberDeclaration($"int P {{ {keyword}; }}"));
        }

        /// <summary>
        /// Only type and name shape the parameter here; owner, kind, isParams and isVarArg are
        /// ignored, whereas the platform adds ref, out or params modifiers from them.
        /// </summary>
        public ICSharpParameterDeclaration CreateParameterDeclaration(IMethodDeclaration owner, ParameterKind kind, bool isParams, bool isVarArg, IType type, string name) =>
            Part<ICSharpParameterDeclaration>(CreateTypeMemberDeclaration("void M($0 $1) { }", type, name));

        public IAttribute CreateAttribute(ITypeElement type) => CreateAttribute(type, [], []);

        /// <summary>Gives "[Name(args)]", Name being the short name less an "Attribute" suffix.</summary>
        public IAttribute CreateAttribute(ITypeElement type, AttributeValue[] args, Pair<string, AttributeValue>[] namedArgs)
        {
            // Named arguments are dropped here, while the platform writes them as Name = value
            // after the positional ones.
            var name = type.ShortName.EndsWith("Attribute") ? type.ShortName[..^"Attribute".Length] : type.ShortName;
            var values = args.Select(a => a.ConstantValue.Value is string s ? SymbolDisplay.FormatLiteral(s, true) : a.ConstantValue.Value?.ToString());
            var arguments = args.Length > 0 ? "(" + string.Join(", ", values) + ")" : "";
            return Part<IAttribute>(CreateTypeMemberDeclaration($"[{name}{arguments}] void M() {{ }}"));
        }

        public ICollectionInitializer CreateCollectionInitializer() => Part<ICollectionInitializer>(CreateExpression("new C { }"));

        public ICollectionElementInitializer CreateCollectionElementInitializer(ICSharpExpression expression) =>
            Wrap<ElementInitializerNode>(expression);

        public IConstructorInitializer CreateBaseConstructorInitializer() =>
            Part<IConstructorInitializer>(CreateTypeMemberDeclaration("C() : base() { }"));

        public ICSharpArgument CreateArgument(ParameterKind kind, ICSharpExpression expression) => Wrap<ArgumentNode>(expression);

        private T Wrap<T>(ICSharpExpression expression) where T : Node, new()
        {
            var wrapper = new T { Module = _module };
            wrapper.Adopt((Node)expression, 0);
            return wrapper;
        }
    }
}
