// Stand-in for Rider's SDK (not the real SDK): a small mutable PSI tree mirrored from Roslyn's syntax tree. See README.md.
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JetBrains.ReSharper.Psi
{
    public class Node : ITreeNode
    {
        internal List<Node> Kids = new();
        internal Node Up;
        internal string Role;
        internal IPsiModule Module;
        internal PsiSourceFile SourceFile;

        public ITreeNode Parent => Up;
        public ITreeNode FirstChild => Kids.FirstOrDefault();
        public ITreeNode LastChild => Kids.LastOrDefault();
        public ITreeNode NextSibling => Sibling(1);
        public ITreeNode PrevSibling => Sibling(-1);
        public virtual string GetText() => string.Concat(Tokens().Select(t => t.GetText()));
        public IPsiSourceFile GetSourceFile() => Root.SourceFile;
        public IPsiModule GetPsiModule() => Root.Module ?? Root.SourceFile?.Module;
        public IResolveContext GetResolveContext() => GetPsiModule();
        public ICSharpStatement GetContainingStatement() => this.GetContainingNode<ICSharpStatement>();

        private Node Sibling(int step)
        {
            var index = Up == null ? -1 : Up.Kids.IndexOf(this) + step;
            return Up != null && index >= 0 && index < Up.Kids.Count ? Up.Kids[index] : null;
        }

        internal Node Root => Up == null ? this : Up.Root;
        internal Node Child(string role) => Kids.FirstOrDefault(k => k.Role == role);
        internal IEnumerable<Token> Tokens() => this is Token t ? [t] : Kids.SelectMany(k => k.Tokens());
        internal Token FirstToken => Tokens().FirstOrDefault();
        internal Token LastToken => Tokens().LastOrDefault();

        internal Node Clone()
        {
            var copy = (Node)MemberwiseClone();
            copy.Up = null;
            copy.SourceFile = null;
            copy.Module = GetPsiModule();
            copy.Kids = Kids.Select(k => { var c = k.Clone(); c.Up = copy; c.Module = null; return c; }).ToList();
            return copy;
        }

        /// <summary>Marks the source file that holds this tree as changed, so that the host writes it back.</summary>
        internal void Changed()
        {
            if (Root.SourceFile != null) Root.SourceFile.Dirty = true;
        }

        internal T Adopt<T>(T node, int index) where T : Node
        {
            if (node.Up != null) node = (T)node.Clone();
            node.Up = this;
            node.Module = null;
            Kids.Insert(index, node);
            if (node is ConstructorNode ctor && Up is ClassLikeNode owner) ctor.SetName(owner.DeclaredName);
            Changed();
            return node;
        }

        internal void Remove(Node node)
        {
            Kids.Remove(node);
            node.Up = null;
            Changed();
        }

        internal static Token TokenBefore(Node node)
        {
            for (var cur = node; cur.Up != null; cur = cur.Up)
                for (var i = cur.Up.Kids.IndexOf(cur) - 1; i >= 0; i--)
                    if (cur.Up.Kids[i].LastToken is { } t) return t;
            return null;
        }

        internal static Token TokenAfter(Node node)
        {
            for (var cur = node; cur.Up != null; cur = cur.Up)
                for (var i = cur.Up.Kids.IndexOf(cur) + 1; i < cur.Up.Kids.Count; i++)
                    if (cur.Up.Kids[i].FirstToken is { } t) return t;
            return null;
        }

        /// <summary>The indentation of the line on which this node starts.</summary>
        internal string LineIndent()
        {
            var first = FirstToken;
            if (first == null) return "";
            var text = first.Leading;
            for (var prev = TokenBefore(first); !text.Contains('\n') && prev != null; prev = TokenBefore(prev))
                text = prev.GetText() + text;
            var line = text[(text.LastIndexOf('\n') + 1)..];
            return new string(line.TakeWhile(c => c is ' ' or '\t').ToArray());
        }

        internal static void Indent(Node node, string indent)
        {
            Token prev = null;
            foreach (var t in node.Tokens())
            {
                if (prev != null && (prev.Trailing.EndsWith('\n') || t.Leading.Contains('\n')))
                {
                    var k = t.Leading.LastIndexOf('\n') + 1;
                    t.Leading = t.Leading[..k] + indent + t.Leading[k..];
                }
                prev = t;
            }
        }

        /// <summary>Inserts a node on its own line, one step deeper than this node's line (none at file level).</summary>
        internal T InsertOnOwnLine<T>(int index, T node) where T : Node
        {
            var outer = LineIndent();
            var indent = this is FileNode or NamespaceNode ? outer : outer + "    ";
            node = Adopt(node, index);
            Indent(node, indent);
            var (first, last, prev, next) = (node.FirstToken, node.LastToken, TokenBefore(node), TokenAfter(node));
            var nextAtLineStart = prev == null || prev.Trailing.EndsWith('\n') || next?.Leading.Contains('\n') == true;
            first.Leading = indent + first.Leading.TrimStart();
            if (prev != null && !prev.Trailing.EndsWith('\n')) prev.Trailing = prev.Trailing.TrimEnd(' ', '\t') + "\n";
            last.Trailing = last.Trailing.TrimEnd() + "\n";
            if (next != null && !nextAtLineStart) next.Leading = outer + next.Leading.TrimStart();
            else if (next is { Text: "}" } && next.Leading.Trim().Length == 0) next.Leading = next.Leading[(next.Leading.LastIndexOf('\n') + 1)..];
            return node;
        }

        internal static T Replace<T>(Node old, T node) where T : Node
        {
            if (ReferenceEquals(old, node)) return node;
            var parent = old.Up;
            var index = parent.Kids.IndexOf(old);
            var (leading, trailing, indent, role) = (old.FirstToken?.Leading ?? "", old.LastToken?.Trailing ?? "", old.LineIndent(), old.Role);
            parent.Remove(old);
            node = parent.Adopt(node, index);
            node.Role = role;
            Indent(node, indent);
            node.FirstToken.Leading = leading;
            node.LastToken.Trailing = trailing;
            return node;
        }

        /// <summary>Lays out the items of a list node such as "(a, b)", "{ get; set; }" or ": A, B" anew.</summary>
        internal static void SetItems(Node list, IList<Node> items, string separator, bool spaced, string tail = null)
        {
            var open = list.Kids.FirstOrDefault() is Token { Text: "(" or "<" or "{" or "[" or ":" } o ? o : null;
            var close = list.Kids.LastOrDefault() is Token { Text: ")" or ">" or "}" or "]" } c ? c : null;
            tail ??= list.LastToken?.Trailing ?? "";
            foreach (var kid in list.Kids.ToList()) list.Remove(kid);
            if (open != null) list.Adopt(open, 0);
            for (var i = 0; i < items.Count; i++)
            {
                var item = list.Adopt(items[i], list.Kids.Count);
                item.FirstToken.Leading = "";
                item.LastToken.Trailing = i < items.Count - 1 && separator == null ? " " : "";
                if (i < items.Count - 1 && separator != null) list.Adopt(new Token(separator) { Trailing = " " }, list.Kids.Count);
            }
            if (open != null && open.Text != ":") open.Trailing = spaced && items.Count > 0 ? " " : "";
            if (close != null)
            {
                list.Adopt(close, list.Kids.Count);
                close.Leading = spaced && items.Count > 0 ? " " : "";
            }
            list.LastToken.Trailing = tail;
        }

        internal static List<Node> Items(Node list) =>
            list.Kids.Where(k => k is not Token { Text: "(" or ")" or "<" or ">" or "{" or "}" or "," or ":" }).ToList();

        internal static T InsertItem<T>(Node list, T item, Node anchor, bool before, string separator, bool spaced) where T : Node
        {
            if (item.Up != null) item = (T)item.Clone();
            var items = Items(list);
            var index = anchor == null ? (before ? items.Count : 0) : items.IndexOf(anchor) + (before ? 0 : 1);
            items.Insert(index, item);
            SetItems(list, items, separator, spaced);
            return item;
        }
    }

    public sealed class Token : Node, ICSharpIdentifier
    {
        internal string Leading = "", Text, Trailing = "";
        public Token(string text) => Text = text;
        public string Name => Text;
        public override string GetText() => Leading + Text + Trailing;

        internal void SetText(string text)
        {
            Text = text;
            Changed();
        }
    }

    /// <summary>Builds the PSI tree from Roslyn's syntax tree: one node for each syntax node, tokens as leaves.</summary>
    internal static class Mirror
    {
        public static Node Build(SyntaxNode syntax)
        {
            var node = Create(syntax);
            foreach (var child in syntax.ChildNodesAndTokens())
            {
                var kid = child.IsToken ? MakeToken(child.AsToken()) : Build(child.AsNode());
                kid.Role = RoleOf(syntax, child);
                kid.Up = node;
                node.Kids.Add(kid);
            }
            if (node is ClassLikeNode)
            {
                var open = node.Kids.FindIndex(k => k is Token { Text: "{" });
                var close = node.Kids.FindLastIndex(k => k is Token { Text: "}" });
                if (open >= 0 && close >= open)
                {
                    var body = new ClassBodyNode { Up = node, Role = "classbody" };
                    body.Kids = node.Kids.GetRange(open, close - open + 1);
                    body.Kids.ForEach(k => k.Up = body);
                    node.Kids.RemoveRange(open, close - open + 1);
                    node.Kids.Insert(open, body);
                }
            }
            return node;
        }

        private static Token MakeToken(SyntaxToken token) => new(token.Text)
        {
            Leading = token.LeadingTrivia.ToFullString(),
            Trailing = token.TrailingTrivia.ToFullString(),
        };

        private static Node Create(SyntaxNode syntax) => syntax switch
        {
            CompilationUnitSyntax => new FileNode(),
            BaseNamespaceDeclarationSyntax => new NamespaceNode(),
            UsingDirectiveSyntax => new UsingNode(),
            ClassDeclarationSyntax => new ClassNode(),
            InterfaceDeclarationSyntax => new InterfaceNode(),
            MethodDeclarationSyntax => new MethodNode(),
            ConstructorDeclarationSyntax => new ConstructorNode(),
            PropertyDeclarationSyntax => new PropertyNode(),
            AccessorDeclarationSyntax => new AccessorNode(),
            FieldDeclarationSyntax => new FieldNode(),
            ParameterSyntax => new ParameterNode(),
            BlockSyntax => new BlockNode(),
            StatementSyntax => new StatementNode(),
            AttributeListSyntax => new AttributeNode(),
            SimpleBaseTypeSyntax => new TypeUsageNode(),
            SimpleNameSyntax or QualifiedNameSyntax => new NameNode(),
            TypeArgumentListSyntax => new TypeArgumentListNode(),
            BaseObjectCreationExpressionSyntax => new ObjectCreationNode(),
            InitializerExpressionSyntax => new InitializerNode(),
            ConstructorInitializerSyntax => new ConstructorInitializerNode(),
            ArgumentSyntax => new ArgumentNode(),
            ExpressionSyntax => new ExpressionNode(),
            _ => new Node(),
        };

        private static string RoleOf(SyntaxNode parent, SyntaxNodeOrToken child)
        {
            if (child.IsToken)
            {
                var token = child.AsToken();
                if (token.IsKind(SyntaxKind.IdentifierToken) && parent is BaseTypeDeclarationSyntax or MethodDeclarationSyntax
                        or ConstructorDeclarationSyntax or PropertyDeclarationSyntax or ParameterSyntax or VariableDeclaratorSyntax)
                    return "name";
                if ((parent as MemberDeclarationSyntax)?.Modifiers.IndexOf(token) >= 0 || (parent as AccessorDeclarationSyntax)?.Modifiers.IndexOf(token) >= 0)
                    return "mod";
                return token.IsKind(SyntaxKind.SemicolonToken) ? "semi" : null;
            }
            var node = child.AsNode();
            if (node is TypeSyntax && parent is PropertyDeclarationSyntax or MethodDeclarationSyntax or ParameterSyntax or VariableDeclarationSyntax)
                return "type";
            return node switch
            {
                BlockSyntax when parent is BaseMethodDeclarationSyntax or AccessorDeclarationSyntax => "body",
                ParameterListSyntax => "params",
                ArgumentListSyntax => "args",
                BaseListSyntax => "bases",
                AccessorListSyntax => "accessors",
                ArrowExpressionClauseSyntax => "exprbody",
                EqualsValueClauseSyntax => "init",
                TypeParameterListSyntax => "typeparams",
                ConstructorInitializerSyntax => "ctorinit",
                _ => null,
            };
        }
    }

    public class FileNode : Node, ICSharpFile
    {
        internal readonly HashSet<string> PendingImports = new();

        internal void ImportPending()
        {
            foreach (var ns in PendingImports)
                AddImport(CSharp.CSharpElementFactory.GetInstance(this).CreateUsingDirective(ns));
            PendingImports.Clear();
        }

        public IEnumerable<IUsingDirective> GetEffectiveUsingDirectives() => this.Descendants<IUsingDirective>();

        public IUsingDirective AddImport(IUsingDirective directive, bool saveUsingListPosition = false)
        {
            var usings = Kids.OfType<UsingNode>().ToList();
            var same = usings.FirstOrDefault(u => u.GetText().Trim() == directive.GetText().Trim());
            if (same != null) return same;
            var node = InsertOnOwnLine(usings.Count > 0 ? Kids.IndexOf(usings.Last()) + 1 : 0, (Node)directive);
            if (usings.Count == 0 && TokenAfter(node) is { } next) next.Leading = "\n" + next.Leading;
            return (IUsingDirective)node;
        }
    }

    public sealed class UsingNode : Node, IUsingSymbolDirective
    {
        public IReferenceName ImportedSymbolName => Kids.OfType<IReferenceName>().FirstOrDefault();
    }

    /// <summary>A declaration with modifiers, a name and, for a function, a body.</summary>
    public class DeclNode : Node, ICSharpTypeMemberDeclaration
    {
        private static readonly string[] Access = ["public", "internal", "protected", "private"];

        internal virtual Token NameToken => Kids.OfType<Token>().FirstOrDefault(k => k.Role == "name");
        public virtual string DeclaredName => NameToken?.Text;
        public void SetName(string name) => NameToken.SetText(name);
        internal IEnumerable<Token> Modifiers => Kids.OfType<Token>().Where(k => k.Role == "mod");
        internal bool HasModifier(string word) => Modifiers.Any(m => m.Text == word);
        internal IType TypeOf(Node typeNode) => typeNode == null ? null : Symbols.Resolve(typeNode.GetText().Trim(), this);

        public AccessRights GetAccessRights()
        {
            var words = Modifiers.Select(m => m.Text).ToList();
            if (words.Contains("public")) return AccessRights.PUBLIC;
            if (words.Contains("protected")) return AccessRights.PROTECTED;
            if (words.Contains("internal")) return AccessRights.INTERNAL;
            if (words.Contains("private")) return AccessRights.PRIVATE;
            if (this is AccessorNode && Up?.Up is DeclNode property) return property.GetAccessRights();
            return Up?.Up is InterfaceNode ? AccessRights.PUBLIC : AccessRights.PRIVATE;
        }

        public void SetAccessRights(AccessRights rights)
        {
            var word = rights.ToString().ToLowerInvariant();
            var existing = Modifiers.Where(m => Access.Contains(m.Text)).ToList();
            if (existing.Count == 0)
            {
                AddModifier(word, true);
                return;
            }
            existing[0].SetText(word);
            existing.Skip(1).ToList().ForEach(Remove);
        }

        public void SetStatic(bool value) => SetModifier("static", value);
        public void SetOverride(bool value) => SetModifier("override", value);
        public void SetReadonly(bool value) => SetModifier("readonly", value);

        private void SetModifier(string word, bool value)
        {
            if (value && !HasModifier(word)) AddModifier(word, false);
            if (!value) Modifiers.Where(m => m.Text == word).ToList().ForEach(Remove);
        }

        private void AddModifier(string word, bool first)
        {
            var token = new Token(word) { Role = "mod", Trailing = " " };
            var last = Modifiers.LastOrDefault();
            if (!first && last != null)
            {
                Adopt(token, Kids.IndexOf(last) + 1);
                return;
            }
            var before = Modifiers.FirstOrDefault() ?? Kids.First(k => k is not AttributeNode);
            token.Leading = before.FirstToken.Leading;
            before.FirstToken.Leading = "";
            Adopt(token, Kids.IndexOf(before));
        }

        public void SetCodeBody(IBlock body) => SetBody(body);

        public void SetBody(IBlock body)
        {
            var old = Child("body");
            if (old != null)
            {
                Replace(old, (Node)body);
                return;
            }
            Kids.Where(k => k.Role is "exprbody" or "semi").ToList().ForEach(Remove);
            var outer = LineIndent();
            var block = Adopt((Node)body, Kids.Count);
            block.Role = "body";
            Kids[^2].LastToken.Trailing = Kids[^2].LastToken.Trailing.TrimEnd() + "\n";
            var trailing = block.LastToken.Trailing;
            Indent(block, outer);
            block.FirstToken.Leading = outer;
            block.LastToken.Trailing = trailing;
        }

        internal IAttribute InsertAttribute(IAttribute attribute, bool ownLine, bool first)
        {
            var attributes = Kids.OfType<AttributeNode>().ToList();
            var index = first || attributes.Count == 0 ? Kids.IndexOf(attributes.FirstOrDefault() ?? Kids.First()) : Kids.IndexOf(attributes.Last()) + 1;
            var next = Kids[index].FirstToken;
            var node = Adopt((Node)attribute, index);
            node.FirstToken.Leading = next.Leading;
            node.LastToken.Trailing = ownLine ? "\n" : " ";
            next.Leading = ownLine ? next.Leading[(next.Leading.LastIndexOf('\n') + 1)..] : "";
            return (IAttribute)node;
        }
    }

    public sealed class NamespaceNode : DeclNode, ICSharpNamespaceDeclaration
    {
        public override string DeclaredName => Kids.OfType<NameNode>().First().QualifiedName;
    }

    public abstract class ClassLikeNode : DeclNode, IClassLikeDeclaration
    {
        internal ClassBodyNode BodyNode => Kids.OfType<ClassBodyNode>().First();
        private TreeNodeCollection<T> Members<T>() => new(BodyNode.Kids.OfType<T>());
        public TreeNodeCollection<IMethodDeclaration> MethodDeclarations => Members<IMethodDeclaration>();
        public TreeNodeCollection<IPropertyDeclaration> PropertyDeclarations => Members<IPropertyDeclaration>();
        public TreeNodeCollection<IConstructorDeclaration> ConstructorDeclarations => Members<IConstructorDeclaration>();
        public TreeNodeCollection<IFieldDeclaration> FieldDeclarations => Members<IFieldDeclaration>();
        public TreeNodeCollection<IUserTypeUsage> SuperTypeUsageNodes => new(Child("bases")?.Kids.OfType<IUserTypeUsage>() ?? []);
        public IList<IDeclaredType> SuperTypes => SuperTypeUsageNodes.Select(u => (IDeclaredType)TypeOf((Node)u)).ToList();
        public ICSharpIdentifier NameIdentifier => NameToken;
        public ITypeElement DeclaredElement => this is InterfaceNode ? new SourceInterface(this) : new SourceClass(this);
        public ICSharpNamespaceDeclaration GetContainingNamespaceDeclaration() => this.GetContainingNode<ICSharpNamespaceDeclaration>();

        public string CLRName
        {
            get
            {
                var arity = Child("typeparams")?.Kids.Count(k => k is not Token) ?? 0;
                var name = arity > 0 ? $"{DeclaredName}`{arity}" : DeclaredName;
                if (Up?.Up is ClassLikeNode outer) return outer.CLRName + "+" + name;
                var namespaces = this.ContainingNodes<NamespaceNode>().Reverse().Select(n => n.DeclaredName + ".");
                return string.Concat(namespaces) + name;
            }
        }

        public T AddClassMemberDeclaration<T>(T member) where T : ICSharpTypeMemberDeclaration =>
            AddClassMemberDeclarationBefore(member, null);

        public T AddClassMemberDeclarationBefore<T>(T member, ICSharpTypeMemberDeclaration anchor) where T : ICSharpTypeMemberDeclaration =>
            (T)(object)BodyNode.InsertOnOwnLine(BodyNode.Kids.IndexOf((Node)(object)anchor ?? BodyNode.Kids.Last()), (Node)(object)member);

        public void ReplaceClassMemberDeclaration(ICSharpTypeMemberDeclaration oldMember, ICSharpTypeMemberDeclaration newMember) =>
            Replace((Node)oldMember, (Node)newMember);
    }

    public sealed class ClassNode : ClassLikeNode, IClassDeclaration
    {
        public IClassBody Body => BodyNode;

        public void AddSuperInterface(IDeclaredType type, bool before)
        {
            var usage = Usage(type);
            var bases = Child("bases");
            string tail = null;
            if (bases == null)
            {
                var after = Child("typeparams") ?? NameToken;
                tail = after.LastToken.Trailing;
                after.LastToken.Trailing = "";
                bases = Adopt(new Node { Role = "bases", Kids = { new Token(":") { Leading = " ", Trailing = " " } } }, Kids.IndexOf(after) + 1);
                bases.Kids[0].Up = bases;
            }
            var items = Items(bases);
            items.Insert(before ? 0 : items.Count, usage);
            SetItems(bases, items, ",", false, tail);
        }

        public void SetSuperClass(IDeclaredType type)
        {
            var first = SuperTypeUsageNodes.FirstOrDefault();
            if (first != null && TypeOf((Node)first).IsClassType())
                Replace((Node)first, Usage(type));
            else
                AddSuperInterface(type, true);
        }

        /// <summary>A base type usage by the type's short name. Its namespace is imported unless the class already has it
        /// in scope; the using is added when the transaction ends, so the caret's offset holds until then.</summary>
        private Node Usage(IDeclaredType type)
        {
            var ns = type.GetTypeElement()?.GetContainingNamespace().QualifiedName;
            if (!string.IsNullOrEmpty(ns) && Root is FileNode file && !Symbols.Scopes(this).Contains(ns + "."))
                file.PendingImports.Add(ns);
            return Mirror.Build(SyntaxFactory.SimpleBaseType(SyntaxFactory.ParseTypeName(type.GetPresentableName(CSharp.CSharpLanguage.Instance))));
        }
    }

    public sealed class InterfaceNode : ClassLikeNode, IInterfaceDeclaration { }

    public sealed class ClassBodyNode : Node, IClassBody { }

    public abstract class FunctionNode : DeclNode, ICSharpFunctionDeclaration
    {
        public IBlock Body => Child("body") as IBlock;
        public TreeNodeCollection<ICSharpParameterDeclaration> ParameterDeclarations => new(Child("params").Kids.OfType<ICSharpParameterDeclaration>());

        internal ICSharpParameterDeclaration AddParameter(ICSharpParameterDeclaration parameter, ICSharpParameterDeclaration anchor) =>
            InsertItem(Child("params"), (Node)parameter, (Node)anchor, true, ",", false) as ICSharpParameterDeclaration;
    }

    public sealed class MethodNode : FunctionNode, IMethodDeclaration
    {
        public IType Type => TypeOf(Child("type"));
        public IMethod DeclaredElement => new MemberElement(DeclaredName, Type, HasModifier("static"));
        public ICSharpParameterDeclaration AddParameterDeclarationBefore(ICSharpParameterDeclaration parameter, ICSharpParameterDeclaration anchor = null) => AddParameter(parameter, anchor);
        /// <summary>
        /// With an anchor the attribute goes first, before every existing attribute, not directly
        /// before that anchor as the platform places it; without one it goes after the last
        /// attribute, on its own line either way.
        /// </summary>
        public IAttribute AddAttributeBefore(IAttribute attribute, IAttribute anchor = null) => InsertAttribute(attribute, true, anchor != null);
    }

    public sealed class ConstructorNode : FunctionNode, IConstructorDeclaration
    {
        public ICSharpParameterDeclaration AddParameterDeclarationBefore(ParameterKind kind, IType type, string name, ICSharpParameterDeclaration anchor) =>
            AddParameter(CSharp.CSharpElementFactory.GetInstance(this).CreateParameterDeclaration(null, kind, false, false, type, name), anchor);

        public void SetInitializer(IConstructorInitializer initializer)
        {
            if (Child("ctorinit") is { } old)
            {
                Replace(old, (Node)initializer);
                return;
            }
            var parameters = Child("params");
            var node = Adopt((Node)initializer, Kids.IndexOf(parameters) + 1);
            node.Role = "ctorinit";
            node.FirstToken.Leading = " ";
            node.LastToken.Trailing = parameters.LastToken.Trailing;
            parameters.LastToken.Trailing = "";
        }
    }

    public sealed class PropertyNode : DeclNode, IPropertyDeclaration
    {
        public IType Type => TypeOf(Child("type"));
        public IProperty DeclaredElement => new MemberElement(DeclaredName, Type, HasModifier("static"));
        private Node Accessors => Child("accessors");
        public TreeNodeCollection<IAccessorDeclaration> AccessorDeclarations => new(Accessors?.Kids.OfType<IAccessorDeclaration>() ?? []);

        public IAccessorDeclaration AddAccessorDeclarationAfter(IAccessorDeclaration accessor, IAccessorDeclaration anchor) =>
            (IAccessorDeclaration)InsertItem(Accessors, (Node)accessor, (Node)anchor, false, null, true);

        public IAccessorDeclaration AddAccessorDeclarationBefore(IAccessorDeclaration accessor, IAccessorDeclaration anchor = null) =>
            (IAccessorDeclaration)InsertItem(Accessors, (Node)accessor, (Node)anchor, true, null, true);

        public void RemoveAccessorDeclaration(IAccessorDeclaration accessor) =>
            SetItems(Accessors, Items(Accessors).Where(a => a != accessor).ToList(), null, true);

        public void SetBodyExpression(ICSharpExpression expression)
        {
            var tail = LastToken.Trailing;
            Kids.Where(k => k.Role is "accessors" or "init" or "semi" or "exprbody").ToList().ForEach(Remove);
            LastToken.Trailing = "";
            var arrow = Adopt(new Node { Role = "exprbody", Kids = { new Token("=>") { Leading = " ", Trailing = " " } } }, Kids.Count);
            arrow.Kids[0].Up = arrow;
            var body = arrow.Adopt((Node)expression, 1);
            body.FirstToken.Leading = "";
            body.LastToken.Trailing = "";
            Adopt(new Token(";") { Role = "semi", Trailing = tail }, Kids.Count);
        }
    }

    public sealed class AccessorNode : DeclNode, IAccessorDeclaration
    {
        private string Keyword => Kids.OfType<Token>().First(t => t.Role != "mod").Text;
        public AccessorKind Kind => Keyword == "get" ? AccessorKind.GETTER : AccessorKind.SETTER;
        public CSharpAccessorKind CSharpKind => Keyword switch { "get" => CSharpAccessorKind.GETTER, "init" => CSharpAccessorKind.INIT, _ => CSharpAccessorKind.SETTER };
    }

    public sealed class FieldNode : DeclNode, IFieldDeclaration
    {
        internal override Token NameToken => this.Descendants<Token>().FirstOrDefault(t => t.Role == "name");
        public IField DeclaredElement => new MemberElement(DeclaredName, TypeOf(this.Descendants<Node>().First(n => n.Role == "type")), HasModifier("static"));
    }

    public sealed class ParameterNode : DeclNode, ICSharpParameterDeclaration
    {
        public IType Type => TypeOf(Child("type"));
        public IParameter DeclaredElement => new MemberElement(DeclaredName, Type, false);
        /// <summary>
        /// Parameter attributes stay on the parameter's line; with an anchor, Before puts the
        /// attribute first and After puts it last whatever the anchor is, while the platform places
        /// it right before or after that anchor.
        /// </summary>
        public IAttribute AddAttributeBefore(IAttribute attribute, IAttribute anchor = null) => InsertAttribute(attribute, false, anchor != null);
        public IAttribute AddAttributeAfter(IAttribute attribute, IAttribute anchor = null) => InsertAttribute(attribute, false, anchor == null);
    }

    public sealed class BlockNode : Node, IBlock
    {
        public T AddStatementBefore<T>(T statement, ICSharpStatement anchor = null) where T : ICSharpStatement =>
            (T)(object)InsertOnOwnLine(Kids.IndexOf((Node)(object)anchor ?? Kids.Last()), (Node)(object)statement);

        public T AddStatementAfter<T>(T statement, ICSharpStatement anchor = null) where T : ICSharpStatement =>
            (T)(object)InsertOnOwnLine(Kids.IndexOf((Node)(object)anchor ?? Kids.First()) + 1, (Node)(object)statement);
    }

    public sealed class StatementNode : Node, ICSharpStatement { }
    public class ExpressionNode : Node, ICSharpExpression { }
    public sealed class AttributeNode : Node, IAttribute { }
    public sealed class ArgumentNode : Node, ICSharpArgument { }
    public sealed class ElementInitializerNode : Node, ICollectionElementInitializer { }

    public sealed class NameNode : ExpressionNode, IReferenceExpression, IReferenceName
    {
        public ICSharpIdentifier NameIdentifier => Kids.LastOrDefault(k => k is NameNode) is NameNode right ? right.NameIdentifier : Kids.OfType<Token>().FirstOrDefault();
        public string QualifiedName => GetText().Trim();
        public ITypeArgumentList TypeArgumentList => Kids.LastOrDefault(k => k is NameNode) is NameNode right ? right.TypeArgumentList : Kids.OfType<ITypeArgumentList>().FirstOrDefault();
    }

    public sealed class TypeUsageNode : Node, IUserTypeUsage
    {
        public IReferenceName ScalarTypeName => Kids.OfType<IReferenceName>().FirstOrDefault();
    }

    public sealed class TypeArgumentListNode : Node, ITypeArgumentList
    {
        public IList<IType> TypeArguments => Items(this).Select(k => Symbols.Resolve(k.GetText().Trim(), this)).ToList();
    }

    public sealed class ObjectCreationNode : ExpressionNode, IObjectCreationExpression
    {
        public void SetInitializer(ICollectionInitializer initializer)
        {
            if (Kids.OfType<InitializerNode>().FirstOrDefault() is { } old)
            {
                Replace(old, (Node)initializer);
                return;
            }
            var tail = LastToken.Trailing;
            LastToken.Trailing = "";
            var node = Adopt((Node)initializer, Kids.Count);
            node.FirstToken.Leading = " ";
            node.LastToken.Trailing = tail;
        }
    }

    public sealed class InitializerNode : ExpressionNode, ICollectionInitializer
    {
        public ICollectionElementInitializer AddElementInitializerBefore(ICollectionElementInitializer element, ICollectionElementInitializer anchor) =>
            (ICollectionElementInitializer)InsertItem(this, (Node)element, (Node)anchor, true, ",", true);
    }

    public sealed class ConstructorInitializerNode : Node, IConstructorInitializer
    {
        public ICSharpArgument AddArgumentBefore(ICSharpArgument argument, ICSharpArgument anchor) =>
            (ICSharpArgument)InsertItem(Child("args"), (Node)argument, (Node)anchor, true, ",", false);
    }
}

namespace JetBrains.ReSharper.Psi.Tree
{
    public static class TreeNodeExtensions
    {
        public static IEnumerable<T> Descendants<T>(this ITreeNode node) =>
            ((Node)node).Kids.SelectMany(k => (k is T t ? new[] { t } : []).Concat(k.Descendants<T>()));

        public static IEnumerable<T> Children<T>(this ITreeNode node) => ((Node)node).Kids.OfType<T>();

        public static T GetContainingNode<T>(this ITreeNode node, bool returnThis = false) where T : class, ITreeNode =>
            node.ContainingNodes<T>(returnThis).FirstOrDefault();

        internal static IEnumerable<T> ContainingNodes<T>(this ITreeNode node, bool returnThis = false)
        {
            for (var cur = returnThis ? node : node?.Parent; cur != null; cur = cur.Parent)
                if (cur is T t) yield return t;
        }

        public static T Copy<T>(this T node) where T : ITreeNode => (T)(object)((Node)(object)node).Clone();

        public static bool IsZeroLength(this ITreeNode node) => node.GetText().Length == 0;

        public static IList<T> Collect<T>(this IEnumerable<T> items) => items.ToList();

        public static DocumentOffset GetDocumentStartOffset(this ITreeNode node)
        {
            var first = ((Node)node).FirstToken;
            var offset = 0;
            foreach (var token in ((Node)node).Root.Tokens())
            {
                if (token == first) return new DocumentOffset { Offset = offset + token.Leading.Length };
                offset += token.GetText().Length;
            }
            return new DocumentOffset { Offset = offset };
        }
    }
}

namespace JetBrains.ReSharper.Psi.ExtensionsAPI.Tree
{
    public static class ModificationUtil
    {
        public static T AddChildBefore<T>(this ITreeNode anchor, T child) where T : ITreeNode
        {
            // The child always gets its own line here, indented one step deeper than the parent's
            // line except at file or namespace level, with line breaks added around it; the
            // platform's AddChildBefore does not lay out lines by itself.
            var parent = ((Node)anchor).Up;
            return (T)(object)parent.InsertOnOwnLine(parent.Kids.IndexOf((Node)anchor), (Node)(object)child);
        }

        public static T AddChildAfter<T>(this ITreeNode anchor, T child) where T : ITreeNode
        {
            var parent = ((Node)anchor).Up;
            return (T)(object)parent.InsertOnOwnLine(parent.Kids.IndexOf((Node)anchor) + 1, (Node)(object)child);
        }

        public static T ReplaceChild<T>(this ITreeNode oldChild, T newChild) where T : ITreeNode =>
            (T)(object)Node.Replace((Node)oldChild, (Node)(object)newChild);
    }
}

namespace JetBrains.ReSharper.Psi.CSharp.Util
{
    using JetBrains.ReSharper.Psi.CSharp.Tree;

    public sealed class StatementToExpressionConversion(ICSharpStatement statement)
    {
        public ICSharpExpression ExtractExpressionFromStatement() => ((Node)statement).Kids.OfType<ICSharpExpression>().FirstOrDefault();
    }

    public static class StatementUtil
    {
        public static StatementToExpressionConversion GetStatementToExpressionConversion(this ICSharpStatement statement, bool allowSideEffects, bool allowUnused) =>
            new(statement);
    }
}
