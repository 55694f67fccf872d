/*
 * Pairs a generated C# syntax tree with the source file it came from, if any; a null source file
 * marks the output as a new file.
 */
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;

namespace StarterKitDevelopment.File;

public class FileGenerationResult
{
    public ICSharpFile File { get; }
    public IPsiSourceFile PsiSourceFile { get; }

    public FileGenerationResult(ICSharpFile file, IPsiSourceFile psiSourceFile)
    {
        File = file;
        PsiSourceFile = psiSourceFile;
    }

    public FileGenerationResult(ICSharpFile file) : this(file, null)
    {
    }

    public string RawText => File.GetText();

    public bool IsNew => PsiSourceFile is null;
}
