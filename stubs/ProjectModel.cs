// Stand-in for Rider's SDK (not the real SDK): the solution, its projects and source files, and the PSI services over them. See README.md.
using System.Reflection;
using JetBrains.Application.changes;
using JetBrains.Application.Progress;
using JetBrains.IDE.UI;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using Microsoft.CodeAnalysis.CSharp;
using SymbolCacheComponent = JetBrains.ReSharper.Psi.Caches.SymbolCache.SymbolCache;

namespace JetBrains.Util
{
    public sealed class VirtualFileSystemPath(string fullPath)
    {
        public string FullPath { get; } = fullPath;
        public string Name => Path.GetFileName(FullPath);
        public VirtualFileSystemPath Parent => new(Path.GetDirectoryName(FullPath));
        public static VirtualFileSystemPath operator /(VirtualFileSystemPath path, string relative) => new(Path.Combine(path.FullPath, relative));
        public override string ToString() => FullPath;

        /// <summary>Writes the file, making the folders that are missing.</summary>
        public void WriteAllText(string text)
        {
            Directory.CreateDirectory(Parent.FullPath);
            File.WriteAllText(FullPath, text);
        }
    }
}

namespace JetBrains.ProjectModel
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SolutionComponentAttribute : Attribute { }

    public interface IProject
    {
        string Name { get; }
    }

    public interface ISolution
    {
        VirtualFileSystemPath SolutionFilePath { get; }
        VirtualFileSystemPath SolutionDirectory { get; }
        T GetComponent<T>() where T : class;
    }

    /// <summary>A solution opened from a .sln path: every *.csproj below its folder is a project, with the .cs files in its folder.</summary>
    public sealed class Solution : ISolution
    {
        private readonly Dictionary<Type, object> _components = new();
        internal readonly List<PsiModule> Modules = new();
        internal readonly List<PsiSourceFile> Files = new();

        public VirtualFileSystemPath SolutionFilePath { get; }
        public VirtualFileSystemPath SolutionDirectory => SolutionFilePath.Parent;

        private Solution(string path)
        {
            SolutionFilePath = new VirtualFileSystemPath(Path.GetFullPath(path));
            var symbols = new SymbolCacheComponent(this);
            var dialogs = new DialogHost();
            _components[typeof(ISymbolCache)] = _components[typeof(SymbolCacheComponent)] = symbols;
            _components[typeof(IDialogHost)] = _components[typeof(DialogHost)] = dialogs;
            _components[typeof(ChangeManager)] = new ChangeManager(this);
        }

        public static Solution Open(string path)
        {
            var solution = new Solution(path);
            var directory = solution.SolutionDirectory.FullPath;
            foreach (var project in Directory.EnumerateFiles(directory, "*.csproj", SearchOption.AllDirectories).Order())
                solution.Modules.Add(new PsiModule(solution, project));
            foreach (var file in Directory.EnumerateFiles(directory, "*.cs", SearchOption.AllDirectories).Order())
                solution.Read(file);
            return solution;
        }

        public T GetComponent<T>() where T : class
        {
            if (!_components.TryGetValue(typeof(T), out var component) && typeof(T).GetCustomAttribute<SolutionComponentAttribute>() != null)
                _components[typeof(T)] = component = Activator.CreateInstance(typeof(T), this);
            return (T)component ?? throw new InvalidOperationException($"No component {typeof(T)}");
        }

        public IPsiSourceFile GetSourceFile(string path) => Files.FirstOrDefault(f => f.Path == Path.GetFullPath(path));

        internal IEnumerable<ClassLikeNode> SourceTypes() => Files.SelectMany(f => f.Tree.Descendants<ClassLikeNode>());

        /// <summary>(Re)reads a file into the project whose folder holds it.</summary>
        internal void Read(string path)
        {
            path = Path.GetFullPath(path);
            var module = Modules.Where(m => path.StartsWith(m.Directory + Path.DirectorySeparatorChar))
                .MaxBy(m => m.Directory.Length);
            var relative = module == null ? "" : Path.GetRelativePath(module.Directory, path);
            if (module == null || relative.Split(Path.DirectorySeparatorChar)[0] is "bin" or "obj") return;
            var file = Files.FirstOrDefault(f => f.Path == path);
            if (!System.IO.File.Exists(path))
            {
                if (file != null) Files.Remove(file);
                return;
            }
            if (file == null) Files.Add(file = new PsiSourceFile(path, module));
            file.Tree = (FileNode)Mirror.Build(SyntaxFactory.ParseCompilationUnit(System.IO.File.ReadAllText(path)));
            file.Tree.SourceFile = file;
            file.Dirty = false;
        }

        /// <summary>Writes back to disk each source file whose tree was changed.</summary>
        internal void WriteBack()
        {
            foreach (var file in Files.Where(f => f.Dirty))
            {
                file.Tree.ImportPending();
                System.IO.File.WriteAllText(file.Path, file.Tree.GetText());
                file.Dirty = false;
            }
        }
    }
}

namespace JetBrains.ReSharper.Psi.Modules
{
    using JetBrains.ProjectModel;

    public interface IPsiModule : IResolveContext
    {
        IProject ContainingProjectModule { get; }
    }

    public interface IPsiModules
    {
        IEnumerable<IPsiModule> GetModules();
    }

    public sealed class PsiModule : IPsiModule, IProject
    {
        private static readonly string[] SdkImplicitUsings =
            ["System", "System.Collections.Generic", "System.IO", "System.Linq", "System.Net.Http", "System.Threading", "System.Threading.Tasks"];

        internal PsiModule(Solution solution, string projectFile)
        {
            Solution = solution;
            Name = Path.GetFileNameWithoutExtension(projectFile);
            Directory = Path.GetDirectoryName(Path.GetFullPath(projectFile));
            ImplicitUsings = System.IO.File.ReadAllText(projectFile).Contains("<ImplicitUsings>enable</ImplicitUsings>") ? SdkImplicitUsings : [];
        }

        internal Solution Solution { get; }
        internal string Directory { get; }
        internal string[] ImplicitUsings { get; }
        public string Name { get; }
        public IProject ContainingProjectModule => this;
    }
}

namespace JetBrains.ReSharper.Psi
{
    using JetBrains.ProjectModel;

    public interface IDocument
    {
        string GetText();
    }

    public interface IPsiSourceFile
    {
        IDocument Document { get; }
        VirtualFileSystemPath GetLocation();
    }

    public sealed class PsiSourceFile(string path, PsiModule module) : IPsiSourceFile, IDocument
    {
        internal string Path { get; } = path;
        internal PsiModule Module { get; } = module;
        internal FileNode Tree { get; set; }
        internal bool Dirty { get; set; }
        public IDocument Document => this;
        public string GetText() => Tree.GetText();
        public VirtualFileSystemPath GetLocation() => new(Path);
    }

    public sealed class PsiTransactions(Solution solution)
    {
        /// <summary>Runs the edits, then writes back each source file whose tree they changed.</summary>
        public void Execute(string name, Action action)
        {
            // The name is ignored here; the platform records the transaction under this name as an
            // undoable command.
            action();
            solution.WriteBack();
        }
    }

    public interface IPsiServices
    {
        ISymbolCache Symbols { get; }
        IPsiModules Modules { get; }
        PsiTransactions Transactions { get; }
        T GetComponent<T>() where T : class;
    }

    internal sealed class PsiServices(Solution solution) : IPsiServices, IPsiModules
    {
        public ISymbolCache Symbols => solution.GetComponent<ISymbolCache>();
        public IPsiModules Modules => this;
        public PsiTransactions Transactions => new(solution);
        public T GetComponent<T>() where T : class => solution.GetComponent<T>();
        public IEnumerable<IPsiModule> GetModules() => solution.Modules;
    }

    public static class PsiExtensions
    {
        /// <summary>
        /// Each call builds a new wrapper over the solution, whereas the platform returns the same
        /// PSI services component every time.
        /// </summary>
        public static IPsiServices GetPsiServices(this ISolution solution) => new PsiServices((Solution)solution);
        public static IPsiServices GetPsiServices(this ITreeNode node) => new PsiServices(((PsiModule)node.GetPsiModule()).Solution);
    }

    public static class CompilationContextCookie
    {
        /// <summary>
        /// The context is ignored and disposing the cookie does nothing; the platform makes the
        /// context the one used for resolving until the cookie is disposed.
        /// </summary>
        public static IDisposable OverrideOrCreate(IResolveContext context) => new Cookie();
    }

    internal sealed class Cookie : IDisposable
    {
        public void Dispose() { }
    }
}

namespace JetBrains.ReSharper.Psi.Caches
{
    using JetBrains.ProjectModel;

    public enum LibrarySymbolScope { FULL }

    public interface ISymbolScope
    {
        ITypeElement GetTypeElementByCLRName(string clrName);
        IEnumerable<IDeclaredElement> GetElementsByShortName(string shortName);
    }

    public interface ISymbolCache
    {
        ISymbolScope GetSymbolScope(LibrarySymbolScope scope, bool caseSensitive);
    }

    public sealed class InvalidateCacheChange
    {
        public InvalidateCacheChange(SymbolCacheComponent cache, IEnumerable<IPsiSourceFile> files, bool invalidate) => Files = files;
        internal IEnumerable<IPsiSourceFile> Files { get; }
    }
}

namespace JetBrains.ReSharper.Psi.Caches.SymbolCache
{
    using JetBrains.ProjectModel;

    /// <summary>Looks types up in the solution's sources (and, by CLR name, in the loaded assemblies).</summary>
    public sealed class SymbolCache(Solution solution) : ISymbolCache, ISymbolScope
    {
        /// <summary>
        /// Scope and caseSensitive are ignored, so the same lookup serves every call and short
        /// names are compared case-sensitively; the platform narrows or widens by scope and, for
        /// caseSensitive false, matches names in any case.
        /// </summary>
        public ISymbolScope GetSymbolScope(LibrarySymbolScope scope, bool caseSensitive) => this;

        public ITypeElement GetTypeElementByCLRName(string clrName) => Symbols.FindByClrName(solution.Modules.FirstOrDefault(), clrName);

        /// <summary>
        /// Only types declared in the solution's sources are searched, not library types, which the
        /// platform's FULL scope includes.
        /// </summary>
        public IEnumerable<IDeclaredElement> GetElementsByShortName(string shortName) =>
            solution.SourceTypes().Where(t => t.DeclaredName == shortName).Select(t => t.DeclaredElement).ToList();
    }
}

namespace JetBrains.Application.changes
{
    using JetBrains.ProjectModel;

    public sealed class ChangeManager(Solution solution)
    {
        /// <summary>An InvalidateCacheChange makes the named files be read again.</summary>
        public void OnProviderChanged(object changeSource, object change, SimpleTaskExecutor executor)
        {
            // The executor is not used and the files are re-read at once; the platform hands the
            // change on to the listeners of that provider.
            if (change is InvalidateCacheChange invalidate)
                foreach (var file in invalidate.Files.ToList())
                    solution.Read(file.GetLocation().FullPath);
        }
    }
}

namespace JetBrains.RdBackend.Common.Features.Documents
{
    using JetBrains.ProjectModel;

    public static class DocumentBindingUtil
    {
        /// <summary>(Re)reads the named files into the solution.</summary>
        public static void SyncDocumentsWithFiles(this ISolution solution, IEnumerable<VirtualFileSystemPath> paths)
        {
            foreach (var path in paths) ((Solution)solution).Read(path.FullPath);
        }
    }
}
