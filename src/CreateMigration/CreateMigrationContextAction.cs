using System;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.TextControl;
using JetBrains.Util;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.File;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;

namespace StarterKitDevelopment.CreateMigration;

[ContextAction(Group = "C#", NameResourceName = nameof(Resources.CreateMigrationContextActionText), DescriptionResourceName = nameof(Resources.CreateMigrationContextActionDescription), ResourceType = typeof(Resources), Priority = -10)]
public class CreateMigrationContextAction : ContextActionBase
{
    private readonly ICSharpContextActionDataProvider _provider;
    private FileProcessor? _fileProcessor;

    /// <summary>
    /// Created lazily on the first save, then reused by later executions on the same action
    /// instance.
    /// </summary>
    private FileProcessor FileProcessor => _fileProcessor ??= new FileProcessor();

    public CreateMigrationContextAction(ICSharpContextActionDataProvider provider)
    {
        _provider = provider;
    }

    protected override Action<ITextControl>? ExecutePsiTransaction(ISolution solution, IProgressIndicator progress)
    {
        var aggregateRoot = _provider.GetSelectedElement<IClassDeclaration>(true, true);

        // A null result means no follow-up action on the text control; with no class selected,
        // nothing is generated or saved.
        if (aggregateRoot is null)
            return null;

        var settings = solution.GetComponent<CodeGenSettings>();

        // Twelve digits from year down to minute, so the generated file names sort by creation
        // time when compared as text.
        var timeStamp = DateTime.Now.ToString("yyyyMMddHHmm");

        // The lock is released only at the end of the method, so it covers both generation and the
        // save.
        using var _ = WriteLockCookie.Create();
        
        var factory = new MigrationImplFactory(aggregateRoot, settings, solution, timeStamp);

        var result = factory.CreateImplementation();

        // The name is the timestamp, then "Add", then StringUtil.Pluralize of the class name, then
        // "Table".
        var migrationFileName = timeStamp + "_Add" + StringUtil.Pluralize(aggregateRoot.DeclaredName) + "Table";
        var fileName = migrationFileName + ".cs";
        // The path is solution directory / MigrationsImplProject from settings / Migrations / name
        // + ".cs".
        var location = solution.SolutionDirectory / settings.MigrationsImplProject / "Migrations" / fileName;

        FileProcessor.Save(result, solution, location);

        return null;
    }

    public override string Text => Resources.CreateMigrationContextActionText;

    /// <summary>
    /// The action appears only when the selected declaration is a class that implements the
    /// interface whose fully qualified name comes from CodeGenSettings.
    /// </summary>
    public override bool IsAvailable(IUserDataHolder cache)
    {
        var @class = _provider.GetSelectedElement<IDeclaration>(true, true) as IClassDeclaration;
        if (@class is null)
            return false;

        var settings = _provider.Solution.GetComponent<CodeGenSettings>();

        return @class.HasInterface(settings.AggregatedRootFullyQualifiedName);
    }
}
