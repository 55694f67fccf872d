/*
 * Offers a context action on an aggregate root class that opens a dialog with two checkboxes, one
 * for a single-item query and one for a get-all query. Only when the dialog's OK button is pressed
 * is a QueryImplFactory built from the checked boxes and the selected file's directory. The
 * factory creates the query files inside a PSI transaction, and the returned paths are synced into
 * the solution. ExecutePsiTransaction itself only shows the dialog and returns.
 */
using System;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using static JetBrains.IDE.UI.Extensions.BeControls;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.RdBackend.Common.Features.Documents;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.TextControl;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Media;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.CreateRepository;

namespace StarterKitDevelopment.CreateRequest
{
    [ContextAction(
        Group = "C#",
        ResourceType = typeof(Resources),
        NameResourceName = nameof(Resources.CreateQueryContextActionText),
        DescriptionResourceName = nameof(Resources.CreateQueryContextActionDescription),
        Priority = -10
    )]
    public class CreateQueryContextAction : ContextActionBase
    {
        private readonly ICSharpContextActionDataProvider _provider;

        public override string Text => Resources.CreateQueryContextActionText;

        public CreateQueryContextAction(ICSharpContextActionDataProvider provider)
        {
            _provider = provider;
        }

        public override bool IsAvailable(IUserDataHolder cache)
        {
            // Unlike the command action, this one needs the class declaration itself to be
            // selected.
            if (!(_provider.GetSelectedElement<IDeclaration>(true, true) is IClassDeclaration c)) return false;
            
            var settings = _provider.Solution.GetComponent<CodeGenSettings>();
            return c.HasInterface(settings.AggregatedRootFullyQualifiedName);
        }

        protected override Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress)
        {
            var settings = solution.GetComponent<CodeGenSettings>();
            var dialogHost = solution.GetComponent<IDialogHost>();

            // A null selection ends the action without showing a dialog.
            var @class = _provider.GetSelectedElement<IClassDeclaration>(true, true);
            if (@class == null) return null;

            // The dialog's own lifetime lt is handed to the content and the OK button, while the
            // Show call is bound to Lifetime.Eternal.
            dialogHost.Show(lt =>
            {
                var content = new CreateQueryDialogContent(solution, lt);

                return content.Control
                    .GetDialog(Resources.CreateQueryDialogTitle, nameof(CreateRepositoryContextAction))
                    .WithOkButton(lt, () =>
                        {
                            // Generated files are placed relative to the folder holding the file
                            // the action was invoked in.
                            var dir = _provider.PsiFile.GetSourceFile().GetLocation().Parent;
                            // Both checkbox values are read at the moment OK is pressed, so they
                            // reflect the user's final choice; the get-all flag comes first in the
                            // argument list.
                            var factory = new QueryImplFactory(@class, solution, settings, content.GetAllCheckboxValue,
                                content.GetCheckboxValue, dir);

                            // The transaction runs in the selected class's compilation context and
                            // under a read lock.
                            using (CompilationContextCookie.OverrideOrCreate(@class.GetResolveContext()))
                            using (ReadLockCookie.Create())
                            {
                                solution.GetPsiServices().Transactions.Execute("COMMAND_QUERY_CONTEXT_OK",
                                    () =>
                                    {
                                        // The paths returned by CreateQuery are bound to documents
                                        // so the new files appear in the solution.
                                        var createdFiles = factory.CreateQuery();
                                        DocumentBindingUtil.SyncDocumentsWithFiles(solution, createdFiles.ToArray());
                                    });
                            }
                        }
                    );
            }, Lifetime.Eternal);

            // Returns before the user answers the dialog; all generation happens in the OK
            // callback.
            return null;
        }
    }


    /// <summary>
    /// Builds the dialog's vertical grid of a label and two checkboxes and exposes their checked
    /// state.
    /// </summary>
    public class CreateQueryDialogContent
    {
        private readonly BeCheckbox _getCheckbox;
        private readonly BeCheckbox _getAllCheckbox;
        public BeGrid Control { get; }

        /// <summary>
        /// The checkbox property holds a nullable bool, so an unset box counts as unchecked.
        /// </summary>
        public bool GetCheckboxValue => _getCheckbox.Property.Value == true;
        public bool GetAllCheckboxValue => _getAllCheckbox.Property.Value == true;

        public CreateQueryDialogContent(ISolution solution, Lifetime lifetime)
        {
            _getCheckbox = BeControls.GetCheckBox("GetQuery", "CreateQueryContextAction.GetAsync");
            _getAllCheckbox = BeControls.GetCheckBox("GetAllQuery", "CreateQueryContextAction.GetAllAsync");
            
            Control = BeControls.GetGrid(GridOrientation.Vertical,
                (BeControls.GetRichText("Select type:"),  BeSizingType.Fit),
                (_getCheckbox, BeSizingType.Fit),
                (_getAllCheckbox, BeSizingType.Fit));
        }
    }
}
