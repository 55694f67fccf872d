/*
 * Adds a context action that turns an aggregate-root class into a generated entity configuration
 * file saved into the infrastructure project. IsAvailable offers the action only on a class
 * declaration that passes the HasInterface check against the configured aggregate-root name.
 * ExecutePsiTransaction builds the file through EntityConfigurationImplFactory and saves it under
 * a path assembled from CodeGenSettings, all while holding a write lock.
 */
using System;
using JetBrains.Application.Progress;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;
using JetBrains.Util;
using StarterKitDevelopment.Common;
using JetBrains.ProjectModel;
using StarterKitDevelopment.File;
using JetBrains.ReSharper.Resources.Shell;

namespace StarterKitDevelopment.CreateEntityConfiguration
{
    [ContextAction(
        Group = "C#",
        ResourceType = typeof(Resources),
        NameResourceName = nameof(Resources.CreateEntityConfigurationContextActionText),
        DescriptionResourceName = nameof(Resources.CreateEntityConfigurationContextActionDescription),
        Priority = -10)]
    public class CreateEntityConfigurationContextAction : ContextActionBase
    {
        private readonly ICSharpContextActionDataProvider _provider;
        /// <summary>
        /// Created on first access through the FileProcessor property and then reused for later
        /// runs of this action instance.
        /// </summary>
        private FileProcessor _fileProcessor;

        public CreateEntityConfigurationContextAction(ICSharpContextActionDataProvider provider)
        {
            this._provider = provider;
        }

        private FileProcessor FileProcessor => this._fileProcessor ?? (this._fileProcessor = new FileProcessor());


        protected override Action<ITextControl> ExecutePsiTransaction(
            ISolution solution,
            IProgressIndicator progress)
        {
            // With no class declaration at the caret, nothing is generated.
            if (!(_provider.GetSelectedElement<IClassDeclaration>() is { } classDeclaration))
            {
                return null;
            }

            CodeGenSettings settings = solution.GetComponent<CodeGenSettings>();

            // The write lock covers both creating the file and saving it, because each changes the
            // solution.
            using (WriteLockCookie.Create())
            {
                EntityConfigurationImplFactory configurationImplFactory =
                    new EntityConfigurationImplFactory(classDeclaration, settings, solution);

                FileGenerationResult fileResult = configurationImplFactory.CreateImplementation();

                // For a class named Order the file name is "OrderConfiguration.cs".
                string configFileName = $@"{classDeclaration.DeclaredName}Configuration.cs";

                // Path: solution directory, then the infrastructure project, data-access folder
                // and configuration folder from settings, then the file name.
                VirtualFileSystemPath path =
                    solution.SolutionDirectory / settings.InfrastructureProject / settings.DataAccessFolder /
                    settings.ConfigurationImplFolder / configFileName;

                FileProcessor.Save(fileResult, solution, path);
            }

            // Returning null leaves no follow-up step on the text control.
            return null;
        }

        public override string Text => Resources.CreateEntityConfigurationContextActionText;

        public override bool IsAvailable(IUserDataHolder cache)
        {
            // Selecting a declaration that is not a class, or nothing at all, hides the action.
            if (!(_provider.GetSelectedElement<IDeclaration>() is IClassDeclaration classDeclaration))
            {
                return false;
            }

            CodeGenSettings settings = this._provider.Solution.GetComponent<CodeGenSettings>();

            if (classDeclaration.HasInterface(settings.AggregatedRootFullyQualifiedName))
            {
                return true;
            }

            return false;
        }
    }
}
