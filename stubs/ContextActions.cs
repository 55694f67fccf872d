// Stand-in for Rider's SDK (not the real SDK): context actions and their data provider. See README.md.
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;
using JetBrains.Util;

namespace JetBrains.ReSharper.Feature.Services.ContextActions
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContextActionAttribute : Attribute
    {
        public string Group { get; set; }
        public int Priority { get; set; }
        public Type ResourceType { get; set; }
        public string NameResourceName { get; set; }
        public string DescriptionResourceName { get; set; }
    }

    public abstract class ContextActionBase
    {
        public abstract string Text { get; }
        public abstract bool IsAvailable(IUserDataHolder cache);
        protected abstract Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress);

        /// <summary>The host's call: runs the transaction, writes back the files it changed, then the returned action.</summary>
        public void Execute(ISolution solution, ITextControl textControl)
        {
            var then = ExecutePsiTransaction(solution, null);
            ((Solution)solution).WriteBack();
            then?.Invoke(textControl);
        }
    }
}

namespace JetBrains.ReSharper.Feature.Services.CSharp.ContextActions
{
    public interface ICSharpContextActionDataProvider
    {
        ISolution Solution { get; }
        ICSharpFile PsiFile { get; }
        T GetSelectedElement<T>(bool allowMultiple = true, bool strict = true) where T : class, ITreeNode;
    }

    /// <summary>Made for a source file and a caret offset.</summary>
    public sealed class CSharpContextActionDataProvider(ISolution solution, IPsiSourceFile file, int caretOffset) : ICSharpContextActionDataProvider
    {
        public ISolution Solution { get; } = solution;
        public ICSharpFile PsiFile => ((PsiSourceFile)file).Tree;

        /// <summary>The innermost T that holds the caret.</summary>
        public T GetSelectedElement<T>(bool allowMultiple = true, bool strict = true) where T : class, ITreeNode
        {
            // allowMultiple and strict are ignored here and only the caret offset counts; Rider's
            // provider also takes the editor's selection into account.
            T found = null;
            var offset = 0;
            Node node = (Node)PsiFile;
            while (node != null)
            {
                if (node is T t) found = t;
                Node next = null;
                foreach (var kid in node.Kids)
                {
                    var length = kid.GetText().Length;
                    var leading = kid.FirstToken?.Leading.Length ?? 0;
                    var trailing = kid.LastToken?.Trailing.Length ?? 0;
                    if (caretOffset >= offset + leading && caretOffset <= offset + length - trailing && kid.Kids.Count > 0)
                    {
                        next = kid;
                        break;
                    }
                    offset += length;
                }
                node = next;
            }
            return found;
        }
    }
}
