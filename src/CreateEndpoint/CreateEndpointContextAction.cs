/*
 * Generates an endpoint implementation from a request class in the editor and writes it to disk.
 * IsAvailable offers the action only on a class declaration that implements one of the request
 * interfaces named in CodeGenSettings. ExecutePsiTransaction takes the name of the folder that
 * holds the current file and passes it, the settings and the class to EndpointImplFactory. It then
 * saves the generated result as a controller file in the project named by the settings.
 */
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.TextControl;
using JetBrains.Util;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.File;

namespace StarterKitDevelopment.CreateEndpoint;

[ContextAction(
    Group = "C#",
    ResourceType = typeof(Resources),
    NameResourceName = nameof(Resources.CreateEndpointContextActionText),
    DescriptionResourceName = nameof(Resources.CreateEndpointContextActionDescription),
    Priority = -10)]
public class CreateEndpointContextAction : ContextActionBase
{
    private readonly ICSharpContextActionDataProvider _provider;

    public CreateEndpointContextAction(ICSharpContextActionDataProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// Created on first use and reused by later executions of the same action instance.
    /// </summary>
    private FileProcessor FileProcessor => _fileProcessor ??= new FileProcessor();
    private FileProcessor? _fileProcessor;

    protected override Action<ITextControl>? ExecutePsiTransaction(ISolution solution,
        IProgressIndicator progress)
    {
        var node = _provider.GetSelectedElement<IClassDeclaration>();
        var settings = solution.GetComponent<CodeGenSettings>();
        // The endpoint name is the name of the folder that contains the edited file, not the class
        // name; a request inside a folder "Orders" yields the name "Orders".
        var name = _provider.PsiFile.GetSourceFile()!.GetLocation().Parent.Name;

        var factory = new EndpointImplFactory(settings, solution, node, name);

        // The implementation is built and saved while holding the write lock, because generation
        // changes the PSI.
        using (WriteLockCookie.Create())
        {
            var result = factory.CreateImplementation();

            var implementationFileName = name + "Controller.cs";

            // For the name "Orders" the path is
            // SolutionDirectory/ControllersImplProject/Controllers.Orders/OrdersController.cs.
            var implementationFilePath = solution.SolutionDirectory /
                                         settings.ControllersImplProject / ("Controllers." + name) /
                                         implementationFileName;

            FileProcessor.Save(result, solution, implementationFilePath);
        }

        // Returning null means no follow-up action runs on the text control after the transaction.
        return null;
    }

    public override string Text => Resources.CreateEndpointContextActionText;

    public override bool IsAvailable(IUserDataHolder cache)
    {
        // A selected element that is not a class declaration, such as a method or property, makes
        // the cast yield null, so the action is hidden.
        var node = _provider.GetSelectedElement<IDeclaration>() as IClassDeclaration;

        if (node == null)
        {
            return false;
        }

        var settings = _provider.Solution.GetComponent<CodeGenSettings>();

        return node.HasInterface(settings.RequestInterface) ||
               node.HasInterface(settings.RequestGenericInterface);
    }
}
