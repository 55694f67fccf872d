// Stand-in for Rider's SDK (not the real SDK): the PSI tree interfaces that src/ calls. See README.md.
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;

namespace JetBrains.ReSharper.Psi.Tree
{
    public interface ITreeNode
    {
        ITreeNode Parent { get; }
        ITreeNode FirstChild { get; }
        ITreeNode LastChild { get; }
        ITreeNode NextSibling { get; }
        ITreeNode PrevSibling { get; }
        string GetText();
        IPsiSourceFile GetSourceFile();
        IPsiModule GetPsiModule();
        IResolveContext GetResolveContext();
    }

    public interface IFile : ITreeNode { }

    public interface IDeclaration : ITreeNode
    {
        string DeclaredName { get; }
        void SetName(string name);
    }

    public struct DocumentOffset
    {
        public int Offset { get; init; }
    }

    public sealed class TreeNodeCollection<T> : IReadOnlyList<T>
    {
        private readonly IReadOnlyList<T> _items;
        public TreeNodeCollection(IEnumerable<T> items) => _items = items.ToList();
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace JetBrains.ReSharper.Psi.CSharp.Tree
{
    using JetBrains.ReSharper.Psi.Tree;

    public interface ICSharpIdentifier : ITreeNode
    {
        string Name { get; }
    }

    public interface ICSharpFile : IFile
    {
        IUsingDirective AddImport(IUsingDirective directive, bool saveUsingListPosition = false);
        IEnumerable<IUsingDirective> GetEffectiveUsingDirectives();
    }

    public interface IUsingDirective : ITreeNode { }

    public interface IUsingSymbolDirective : IUsingDirective
    {
        IReferenceName ImportedSymbolName { get; }
    }

    public interface ICSharpNamespaceDeclaration : IDeclaration { }

    public interface ICSharpDeclaration : IDeclaration
    {
        AccessRights GetAccessRights();
        void SetAccessRights(AccessRights rights);
    }

    public interface ICSharpTypeMemberDeclaration : ICSharpDeclaration
    {
        void SetStatic(bool value);
        void SetOverride(bool value);
        void SetCodeBody(IBlock body);
    }

    public interface ITypeDeclaration : ICSharpTypeMemberDeclaration
    {
        ITypeElement DeclaredElement { get; }
    }

    public interface ICSharpTypeDeclaration : ITypeDeclaration
    {
        ICSharpIdentifier NameIdentifier { get; }
        string CLRName { get; }
        ICSharpNamespaceDeclaration GetContainingNamespaceDeclaration();
    }

    public interface IClassLikeDeclaration : ICSharpTypeDeclaration
    {
        TreeNodeCollection<IMethodDeclaration> MethodDeclarations { get; }
        TreeNodeCollection<IPropertyDeclaration> PropertyDeclarations { get; }
        TreeNodeCollection<IConstructorDeclaration> ConstructorDeclarations { get; }
        TreeNodeCollection<IFieldDeclaration> FieldDeclarations { get; }
        IList<IDeclaredType> SuperTypes { get; }
        TreeNodeCollection<IUserTypeUsage> SuperTypeUsageNodes { get; }
        T AddClassMemberDeclaration<T>(T member) where T : ICSharpTypeMemberDeclaration;
        T AddClassMemberDeclarationBefore<T>(T member, ICSharpTypeMemberDeclaration anchor) where T : ICSharpTypeMemberDeclaration;
        void ReplaceClassMemberDeclaration(ICSharpTypeMemberDeclaration oldMember, ICSharpTypeMemberDeclaration newMember);
    }

    public interface IClassDeclaration : IClassLikeDeclaration
    {
        IClassBody Body { get; }
        void AddSuperInterface(IDeclaredType type, bool before);
        void SetSuperClass(IDeclaredType type);
    }

    public interface IInterfaceDeclaration : IClassLikeDeclaration { }

    public interface IClassBody : ITreeNode { }

    public interface ICSharpFunctionDeclaration : ICSharpTypeMemberDeclaration
    {
        IBlock Body { get; }
        TreeNodeCollection<ICSharpParameterDeclaration> ParameterDeclarations { get; }
        void SetBody(IBlock body);
    }

    public interface IMethodDeclaration : ICSharpFunctionDeclaration
    {
        IType Type { get; }
        IMethod DeclaredElement { get; }
        ICSharpParameterDeclaration AddParameterDeclarationBefore(ICSharpParameterDeclaration parameter, ICSharpParameterDeclaration anchor = null);
        IAttribute AddAttributeBefore(IAttribute attribute, IAttribute anchor = null);
    }

    public interface IConstructorDeclaration : ICSharpFunctionDeclaration
    {
        ICSharpParameterDeclaration AddParameterDeclarationBefore(ParameterKind kind, IType type, string name, ICSharpParameterDeclaration anchor);
        void SetInitializer(IConstructorInitializer initializer);
    }

    public interface IPropertyDeclaration : ICSharpTypeMemberDeclaration
    {
        IType Type { get; }
        IProperty DeclaredElement { get; }
        TreeNodeCollection<IAccessorDeclaration> AccessorDeclarations { get; }
        IAccessorDeclaration AddAccessorDeclarationAfter(IAccessorDeclaration accessor, IAccessorDeclaration anchor);
        IAccessorDeclaration AddAccessorDeclarationBefore(IAccessorDeclaration accessor, IAccessorDeclaration anchor = null);
        void RemoveAccessorDeclaration(IAccessorDeclaration accessor);
        void SetBodyExpression(ICSharpExpression expression);
    }

    public interface IAccessorDeclaration : ICSharpDeclaration
    {
        AccessorKind Kind { get; }
        CSharpAccessorKind CSharpKind { get; }
    }

    public interface IFieldDeclaration : ICSharpTypeMemberDeclaration
    {
        IField DeclaredElement { get; }
        void SetReadonly(bool value);
    }

    public interface ICSharpParameterDeclaration : IDeclaration
    {
        IType Type { get; }
        IParameter DeclaredElement { get; }
        IAttribute AddAttributeBefore(IAttribute attribute, IAttribute anchor = null);
        IAttribute AddAttributeAfter(IAttribute attribute, IAttribute anchor = null);
    }

    public interface IAttribute : ITreeNode { }

    public interface IReferenceName : ITreeNode
    {
        string QualifiedName { get; }
        ITypeArgumentList TypeArgumentList { get; }
    }

    public interface IUserTypeUsage : ITreeNode
    {
        IReferenceName ScalarTypeName { get; }
    }

    public interface ITypeArgumentList : ITreeNode
    {
        IList<IType> TypeArguments { get; }
    }

    public interface ICSharpStatement : ITreeNode { }

    public interface IStatementsOwner : ITreeNode
    {
        T AddStatementBefore<T>(T statement, ICSharpStatement anchor = null) where T : ICSharpStatement;
        T AddStatementAfter<T>(T statement, ICSharpStatement anchor = null) where T : ICSharpStatement;
    }

    public interface IBlock : ICSharpStatement, IStatementsOwner { }

    public interface ICSharpExpression : ITreeNode
    {
        ICSharpStatement GetContainingStatement();
    }

    public interface IReferenceExpression : ICSharpExpression
    {
        ICSharpIdentifier NameIdentifier { get; }
    }

    public interface ILambdaExpression : ICSharpExpression
    {
        ICSharpIdentifier NameIdentifier { get; }
    }

    public interface IObjectCreationExpression : ICSharpExpression
    {
        void SetInitializer(ICollectionInitializer initializer);
    }

    public interface ICollectionInitializer : ITreeNode
    {
        ICollectionElementInitializer AddElementInitializerBefore(ICollectionElementInitializer element, ICollectionElementInitializer anchor);
    }

    public interface ICollectionElementInitializer : ITreeNode { }

    public interface ICSharpArgument : ITreeNode { }

    public interface IConstructorInitializer : ITreeNode
    {
        ICSharpArgument AddArgumentBefore(ICSharpArgument argument, ICSharpArgument anchor);
    }

    public enum CSharpAccessorKind { GETTER, SETTER, INIT }
}
