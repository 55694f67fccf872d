using System;
using JetBrains.Application.Progress;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;
using JetBrains.Util;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Resources.Shell;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.CreateRequest;
using StarterKitDevelopment.File;

namespace StarterKitDevelopment.CreateRepository;

[ContextAction(Group = "C#", ResourceType = typeof(Resources),
	NameResourceName = nameof(Resources.CreateRepositoryContextActionText),
	DescriptionResourceName = nameof(Resources.CreateRepositoryContextActionDescription), Priority = -10)]
public class CreateRepositoryContextAction : ContextActionBase
{
	private readonly ICSharpContextActionDataProvider _provider;
	private FileProcessor _fileProcessor;
	/// <summary>
	/// Created on first use, then reused for every later save made by this action instance.
	/// </summary>
	private FileProcessor FileProcessor => _fileProcessor ??= new FileProcessor();

	public CreateRepositoryContextAction(ICSharpContextActionDataProvider provider)
	{
		_provider = provider;
	}

	public override string Text => Resources.CreateRepositoryContextActionText;

	public override bool IsAvailable(IUserDataHolder cache)
	{
		// Only class declarations qualify, so interfaces, structs and other declarations make the
		// action unavailable.
		if (_provider.GetSelectedElement<IDeclaration>() is not IClassDeclaration cl)
			return false;

		var settings = _provider.Solution.GetComponent<CodeGenSettings>();
		// The interface name comes from solution settings, so which classes get the action depends
		// on configuration rather than code.
		return cl.HasInterface(settings.AggregatedRootFullyQualifiedName);
	}

	protected override Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress)
	{
		var settings = solution.GetComponent<CodeGenSettings>();
		var dialogHost = solution.GetComponent<IDialogHost>();


		// The dialog content holds the checkboxes, whose values are read only inside the OK
		// callback.
		var content = new CreateRepositoryDialogContent(solution);
		dialogHost.Show(lt => content.Control.GetDialog(Resources.CreateRepositoryContextActionDialogTitle,
				nameof(CreateRepositoryContextAction))
			.WithOkButton(lt, () =>
				{
					// The selection is fetched again when OK is pressed rather than reused from
					// IsAvailable.
					var @class = _provider.GetSelectedElement<IClassDeclaration>();
					var factory = new RepositoryImplFactory(@class, settings, content.ByIdCheckboxValue,
						content.AddCheckboxValue, content.GetAllCheckboxValue, solution);

					// This is the folder holding the current file; for Orders/Order.cs the
					// interface is written as Orders/IOrderRepository.cs.
					var parentLocation = _provider.PsiFile.GetSourceFile().GetLocation().Parent;
					// Makes type resolution for generated code use the aggregate class's own
					// resolve context.
					using (CompilationContextCookie.OverrideOrCreate(@class.GetResolveContext()))
					{
						using (ReadLockCookie.Create())
						{
							solution.GetPsiServices().Transactions.Execute("REPOSITORY_CONTEXT_OK", () =>
							{
								var interfaceGenerationRes = factory.CreateInterface();

								var interfaceName = $"I{@class.NameIdentifier.Name}Repository";
								var path = parentLocation / $"{interfaceName}.cs";
								FileProcessor.Save(interfaceGenerationRes, solution, path);

								var repositoryAdapter = factory.CreateImplementation();
								var adapterName = $"{@class.NameIdentifier.Name}RepositoryAdapter";
								// For class Order this yields
								// SolutionDir/InfrastructureProject/DataAccessFolder/RepositoryImplFolder/OrderRepositoryAdapter.cs,
								// with each segment taken from settings.
								var repoAdapterPath = ((((solution.SolutionDirectory / settings.InfrastructureProject) /
								                         settings.DataAccessFolder) / settings.RepositoryImplFolder) /
								                       $"{adapterName}.cs");


								FileProcessor.Save(repositoryAdapter, solution,
									repoAdapterPath);
							});
						}
					}
				}
			), Lifetime.Eternal);
		// Nothing runs on the text control afterwards; all generation happens in the dialog's OK
		// callback.
		return null;
	}
}
