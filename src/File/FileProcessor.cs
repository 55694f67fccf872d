/*
 * Writes a generated file's text to disk and brings the IDE in line with it. Save overwrites the
 * file and syncs documents first; only for existing files does RefreshFile then invalidate the
 * symbol cache for that source file under a write lock.
 */
using JetBrains.Application.changes;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.RdBackend.Common.Features.Documents;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.Caches.SymbolCache;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.Util;

namespace StarterKitDevelopment.File;

public class FileProcessor
{
    public void Save(FileGenerationResult generatedFile, ISolution solution, VirtualFileSystemPath path)
    {
        path.WriteAllText(generatedFile.RawText);
        solution.SyncDocumentsWithFiles(new[] {path});

        // A new file has no PSI source file to invalidate, so saving stops here.
        if (generatedFile.IsNew) return;

        RefreshFile(generatedFile, solution);
    }

    private void RefreshFile(FileGenerationResult generatedFile, ISolution solution)
    {
        var changeManager = solution.GetPsiServices().GetComponent<ChangeManager>();

        var changeSet = new InvalidateCacheChange(
            solution.GetComponent<SymbolCache>(),
           new []{generatedFile.PsiSourceFile},
            true
        );

        using var writeLockCookie = WriteLockCookie.Create();

        changeManager.OnProviderChanged(
                solution,
                changeSet,
                SimpleTaskExecutor.Instance
        );
    }
}
