/*
 * Offers a context action on a public method of an aggregate root class. When run, it writes the
 * generated command file for that method into the commands and queries project and then syncs it
 * into the solution. IsAvailable filters by selection, access rights and the class's aggregate
 * root interface. ExecutePsiTransaction builds the source through CommandImplFactory and writes it
 * to disk.
 */
using System;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.RdBackend.Common.Features.Documents;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.TextControl;
using JetBrains.Util;
using StarterKitDevelopment.Common;

namespace StarterKitDevelopment.CreateRequest
{
    [ContextAction(
        Group = "C#",
        ResourceType = typeof(Resources),
        NameResourceName = nameof(Resources.CreateCommandContextActionText),
        DescriptionResourceName = nameof(Resources.CreateCommandContextActionDescription),
        Priority = -10)]
    public class CreateCommandContextAction : ContextActionBase
    {
        private readonly ICSharpContextActionDataProvider _provider;

        /// <summary>
        /// Evaluated anew from the current selection on each access, as is Class.
        /// </summary>
        private IMethodDeclaration Method => _provider.GetSelectedElement<IMethodDeclaration>(true, true);
        private IClassDeclaration Class => Method.Parent?.Parent as IClassDeclaration;

        public override string Text => Resources.CreateCommandContextActionText;

        public CreateCommandContextAction(ICSharpContextActionDataProvider provider)
        {
            _provider = provider;
        }

        public override bool IsAvailable(IUserDataHolder cache)
        {
            // The selection must be a method declaration that is public and sits directly in a
            // class implementing the interface named in settings.
            if (!(_provider.GetSelectedElement<IDeclaration>(true, true) is IMethodDeclaration method)) return false;
            if (method.GetAccessRights() != AccessRights.PUBLIC) return false;

            var @class = method.Parent?.Parent as IClassDeclaration;
            var settings = _provider.Solution.GetComponent<CodeGenSettings>();
            return @class != null && @class.HasInterface(settings.AggregatedRootFullyQualifiedName);
        }

        protected override Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress)
        {
            var settings = solution.GetComponent<CodeGenSettings>();
            var factory = new CommandImplFactory(Method, settings, solution);

            // The file is written where the project was set up
            using (WriteLockCookie.Create())
            {
                var file = factory.CreateImplementation();

                // For class Order and method Ship the path is <solution
                // dir>/<CommandQueriesImplProject>/Orders/ShipOrderCommand.cs, with the folder
                // name coming from StringUtil.Pluralize.
                var path = solution.SolutionDirectory
                    / settings.CommandQueriesImplProject
                    / StringUtil.Pluralize(Class.DeclaredName)
                    / (Method.DeclaredName + Class.DeclaredName + $"Command.cs");

                path.WriteAllText(file.GetText());

                // It is then added to the solution in the IDE
                DocumentBindingUtil.SyncDocumentsWithFiles(solution, new[] { path });
            }

            // Returning null means no follow-up action runs on the text control.
            return null;
        }
    }
}
