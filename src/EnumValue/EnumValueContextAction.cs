/*
 * Offers a C# context action that turns a selected class declaration into an enum-value type.
 * IsAvailable enables it only for classes that have no base types, or that already derive from the
 * enum-value base named in settings. Running it opens a dialog whose text box takes values
 * separated by semicolons. Pressing OK calls OnOk, which sets a compilation context, takes a read
 * lock and opens a PSI transaction. Inside that transaction, Execute takes a write lock and passes
 * the split values to EnumValueTemplate.
 */
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.ExtensionsAPI.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.UI.RichText;
using JetBrains.Util.Media;
using System;
using System.Linq;
using StarterKitDevelopment.Common;

namespace StarterKitDevelopment.EnumValue
{
    [ContextAction(Group = "C#", 
        ResourceType = typeof(Resources), 
        NameResourceName = nameof(Resources.EnumValueContextActionText), 
        DescriptionResourceName = nameof(Resources.EnumValueContextActionText), 
        Priority = -10)]
    public class EnumValueContextAction : ContextActionBase
    {
        private readonly ICSharpContextActionDataProvider _provider;

        public EnumValueContextAction(ICSharpContextActionDataProvider provider)
        {
            _provider = provider;
        }

        public override string Text => Resources.EnumValueContextActionText;

        public override bool IsAvailable(JetBrains.Util.IUserDataHolder cache)
        {
            // If the selected declaration is anything other than a class declaration, such as a
            // method, this yields null and the action is hidden.
            var @class = _provider.GetSelectedElement<IDeclaration>() as IClassDeclaration;
            if (@class == null) return false;
            
            var codeGenSettings = _provider.Solution.GetComponent<CodeGenSettings>();
            
            // A class that already derives from the configured base stays eligible, so the action
            // can be run again to add more values.
            return @class.SuperTypes.Any() == false || @class.HasSuperType(codeGenSettings.EnumValueFullyQualifiedName);
        }

        protected override Action<JetBrains.TextControl.ITextControl> ExecutePsiTransaction(JetBrains.ProjectModel.ISolution solution, JetBrains.Application.Progress.IProgressIndicator progress)
        {
            // The class is captured here for the OK callback, but no edit happens in this method.
            // The dialog is shown and null is returned at once, leaving nothing to run on the text
            // control.
            var @class = _provider.GetSelectedElement<IClassDeclaration>() ?? throw new InvalidOperationException();
            var dialogHost = solution.GetComponent<IDialogHost>();

            dialogHost.Show(lt =>
            {
                var content = new EnumValueDialogContent(lt);
                var okEnabled = new JetBrains.DataFlow.Property<bool>("ENUM_VALUE_OK_ENABLED", true);
                return content.Control.GetDialog(Resources.EnumValueContextActionText, nameof(EnumValueContextAction))
                    .WithOkButton(lt, () =>
                    {
                        // OK is disabled while the edit runs and re-enabled in finally, so the
                        // button comes back even when OnOk throws.
                        okEnabled.SetValue(false);
                        try
                        {
                            OnOk(@class, solution, content);
                        }
                        finally
                        {
                            okEnabled.SetValue(true);
                        }
                    }, okEnabled);
            }, JetBrains.Lifetimes.Lifetime.Eternal);

            return null;
        }

        private static void OnOk(IClassDeclaration @class, JetBrains.ProjectModel.ISolution solution, EnumValueDialogContent content)
        {
            using (CompilationContextCookie.OverrideOrCreate(@class.GetResolveContext()))
            {
                using (ReadLockCookie.Create())
                {
                    solution.GetPsiServices().Transactions.Execute(
                        "ENUM_VALUE_CONTEXT_OK",
                        () => Execute(@class, solution, content));
                }
            }
        }

        private static void Execute(IClassDeclaration @class, JetBrains.ProjectModel.ISolution solution, EnumValueDialogContent content)
        {
            using (WriteLockCookie.Create())
            {
                // Splitting drops empty entries but does not trim them. For example, "red;;green;"
                // gives ["red", "green"], while "red; green" keeps the leading space in " green".
                var template = new EnumValueTemplate(@class, solution.GetComponent<CodeGenSettings>(), content.InputValue.Value.Split(new []{";"}, StringSplitOptions.RemoveEmptyEntries));
                template.Transact();
            }
        }
    }

    public class EnumValueDialogContent
    {
        public JetBrains.DataFlow.Property<string> InputValue { get; }
        public JetBrains.Rider.Model.UIAutomation.BeGrid Control { get; }

        public EnumValueDialogContent(JetBrains.Lifetimes.Lifetime lifetime)
        {
            InputValue = new JetBrains.DataFlow.Property<string>(nameof(EnumValueDialogContent) + ".Input", "");
            var textBox = lifetime.GetTextBox();
            // InputValue is rebound here to the text box's live text, so reading it on OK returns
            // what the user typed.
            InputValue = textBox.GetTextLive(lifetime);
            Control = BeControls.GetGrid(
                JetBrains.Rider.Model.UIAutomation.GridOrientation.Vertical,
                new (JetBrains.Rider.Model.UIAutomation.BeControl, JetBrains.Rider.Model.UIAutomation.BeSizingType)[]
                {
                    (BeControls.GetRichText("Please, enter enum values separated by ;", (JetFontStyles?) null,
                        (JetRgbaColor?) null, null, false),
                        JetBrains.Rider.Model.UIAutomation.BeSizingType.WrapContent),
                    (textBox,
                        JetBrains.Rider.Model.UIAutomation.BeSizingType.WrapContent),
                });
        }
    }
}
