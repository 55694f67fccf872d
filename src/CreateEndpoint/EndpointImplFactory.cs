/*
 * Generates an ASP.NET Core controller action that forwards a request class to `_mediator.Send`.
 * CreateImplementation either reparses an existing controller's source text or builds a new
 * controller file, then adds to its first class an endpoint method and, when the response is a
 * class declared in the solution, a convert method that maps the response to a generated DTO. The
 * response type is the first type argument of the request's first base type, and the request
 * counts as a query or a command by its name. Factory is set only inside CreateImplementation, and
 * every method builder uses it, so those builders depend on that call running first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Metadata.Reader.API;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Psi.Util;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.Util;
using StarterKitDevelopment.Attribute;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.File;


namespace StarterKitDevelopment.CreateEndpoint;

/// <summary>
/// Holds one request declaration plus the target project settings, and derives controller names,
/// namespaces and the endpoint name from them.
/// </summary>
public class EndpointImplFactory
{
    private readonly IClassDeclaration _request;
    private readonly CodeGenSettings _codeGenSettings;
    private readonly ISolution _solution;
    private readonly string _parentClassName;
    private readonly string _endpointMethodName;
    /// <summary>
    /// With a parent class name of Order these give OrderController, the folder Controllers.Order
    /// and the namespace &lt;ControllersImplProject&gt;.Controllers.Order.
    /// </summary>
    private string ControllerName => _parentClassName + "Controller";
    private string ControllersFolderName => "Controllers." + _parentClassName;
    private string Namespace => _codeGenSettings.ControllersImplProject + "." + ControllersFolderName;

    /// <summary>
    /// These are case-sensitive substring checks on the request's name, so a name containing both
    /// words makes both true.
    /// </summary>
    private bool IsQuery => _request.DeclaredName.Contains("Query");
    private bool IsCommand => _request.DeclaredName.Contains("Command");

    /// <summary>
    /// Stays null until InitializeFactory runs from CreateImplementation.
    /// </summary>
    private CSharpElementFactory Factory { get; set; } = null;
    
    public EndpointImplFactory(CodeGenSettings codeGenSettings, ISolution solution, IClassDeclaration request, string parentClassName)
    {
        _codeGenSettings = codeGenSettings;
        _solution = solution;
        _request = request;
        _parentClassName = parentClassName;
        // Computed once here, so every generated signature uses the same action name.
        _endpointMethodName = GetEndpointMethodName(_request.DeclaredName);
    }

    /// <summary>
    /// Command is checked before Query, and Replace swaps every occurrence, e.g. CreateOrderCommand
    /// gives CreateOrderAsync and GetOrdersQuery gives GetOrdersAsync.
    /// </summary>
    private string GetEndpointMethodName(string requestName)
    {
        var requestNameToReplace = "";
        if (requestName.Contains("Command"))
        {
            requestNameToReplace = "Command";
        } 
        else if (requestName.Contains("Query"))
        {
            requestNameToReplace = "Query";
        }

        return requestName.Replace(requestNameToReplace, "Async");
    }

    /// <summary>
    /// Reads only the first constructor, and First throws if the request declares none.
    /// </summary>
    private IEnumerable<ICSharpParameterDeclaration> RequestConstructorParameters => _request
        .ConstructorDeclarations.First().ParameterDeclarations;

    /// <summary>
    /// True only for a constructor with exactly one parameter, named id and typed Guid, e.g.
    /// GetOrderQuery(Guid id).
    /// </summary>
    private bool IsByIdOnly => 
        RequestConstructorParameters.Any(x=>x.DeclaredName == "id" && x.Type.IsGuid()) 
        && RequestConstructorParameters.Count() == 1;
    
    private void InitializeFactory(ITreeNode node)
    {
        // The factory is taken from the controller class node, so generated members are built in
        // that file's context.
        Factory = CSharpElementFactory.GetInstance(node, true);
    }
    

    public FileGenerationResult CreateImplementation()
    {
        var controller = GetController();
        // The endpoint and convert methods go into the first class declared in the controller
        // file.
        var controllerClass = controller.File.Descendants<IClassDeclaration>().First();
        InitializeFactory(controllerClass);
        // Null when the request has no base type or its base type has no type arguments.
        var requestResponseType = GetResponseType(); 
        // Only a class declared in the solution, or an array of one, gets a DTO and a convert
        // method. Other types and no response at all produce none, and null here makes
        // CreateConvertMethod return null.
        var endpointReturnDeclaration = IsDtoNeeded()
            ? CreateEndpointReturnDeclaration(requestResponseType)
            : null;
        // Edits the controller class in place, so returning the same result object carries the
        // changes.
        AddEndpoint(controllerClass, requestResponseType, endpointReturnDeclaration);
        
        return controller;
    }

    private IClassDeclaration CreateEndpointReturnDeclaration(IType requestResponseType)
    {
        // The scalar type turns an array response such as Order[] into its element class Order
        // before the lookup.
        var responseClrName = requestResponseType.GetScalarType().GetClrName();
        var @class = _solution.GetClass(responseClrName.FullName);
        var dto = CreateDto(@class);
        return dto;
    }
    
    private void AddEndpoint(IClassDeclaration controller, IType requestResponseType, ITypeDeclaration endpointReturnDeclaration)
    {
        // The convert method is built first because the endpoint body calls it by name. It is
        // added to the class after the endpoint, and only when there is one.
        var convertMethod = CreateConvertMethod(controller, requestResponseType, endpointReturnDeclaration);
        var endpointMethod = CreateEndpointMethod(controller, convertMethod);
        controller.AddOrReplaceMethodDeclaration(endpointMethod);

        if (convertMethod is not null)
        {
            controller.AddOrReplaceMethodDeclaration(convertMethod);
        }
    }
    
    private IMethodDeclaration CreateEndpointMethod(IClassDeclaration controller, IMethodDeclaration convertMethod = null)
    {
        // GetResponseImpl also calls CreateDto when a DTO is needed, so it generates and saves the
        // DTO file as well.
        var responseImpl = GetResponseImpl();
        var responseType = GetResponseType();
        // IsQuery is checked first, so a name containing both Query and Command produces a query
        // method.
        var endpointMethod = IsQuery 
            ? CreateQueryMethod(responseType, convertMethod, responseImpl, controller)
            : CreateCommandMethod(responseImpl, controller, responseType, convertMethod);

        // GetHttpMethodAttribute checks IsCommand first, so it picks a verb in the opposite order
        // from the method choice above.
        var httpMethodAttribute = GetHttpMethodAttribute(endpointMethod);
        endpointMethod.AddAttributeBefore(httpMethodAttribute);
        return endpointMethod;
    }

    private IMethodDeclaration CreateQueryMethod(IType responseType, IMethodDeclaration convertMethod,
        string responseImpl, IClassDeclaration controller)
    {
        // A request that only takes a Guid id becomes a route-bound action, and any other query
        // binds its constructor parameters from the query string.
        var method = IsByIdOnly
            ? CreateByIdMethod(responseType, convertMethod, responseImpl)
            : CreateFromQueryMethod(responseImpl, controller, responseType, convertMethod);
        return method;
    }

    private IMethodDeclaration CreateFromQueryMethod(string responseImpl, IClassDeclaration controller, IType responseType,
        IMethodDeclaration convertMethod)
    {
        var parameters = _request.ConstructorDeclarations.First().ParameterDeclarations;
        var signature = "public async " + responseImpl + " " + _endpointMethodName + "()";
        var endpoint = (IMethodDeclaration)Factory.CreateTypeMemberDeclaration(signature);
        var attribute = new AttributesFactory(controller).CreateAttribute("Microsoft.AspNetCore.Mvc.FromQueryAttribute");
        
        // Each parameter is copied, so the request's own declarations stay in place, and each copy
        // is marked FromQuery.
        foreach (var param in parameters.Select(param => param.Copy()))
        {
            param.AddAttributeAfter(attribute);
            endpoint.AddParameterDeclarationBefore(param);
        }

        var methodBody = Factory.CreateEmptyBlock();
        // The request is rebuilt from the endpoint's parameter names, e.g. parameters name and
        // page give new GetOrdersQuery(name, page).
        var requestParams = string.Join(", ", endpoint.ParameterDeclarations.Select(x=>x.DeclaredName));
        // The local name is the camel-cased, pluralized short name of the response element type,
        // e.g. Order gives orders.
        var scalarTypeName = StringUtil.Pluralize(StringUtil.PascalToCamel(responseType.GetScalarType().GetClrName().ShortName));
        methodBody.AddStatementBefore(Factory.CreateStatement("var "+scalarTypeName+" = await _mediator.Send(new "+_request.DeclaredName+"("+requestParams+"));"));
        AddConvertStatement(responseType, convertMethod, methodBody, scalarTypeName);
        endpoint.SetBody(methodBody);
        return endpoint;
    }

    public IMethodDeclaration CreateByIdMethod(IType responseType, IMethodDeclaration convertMethod, string responseImpl)
    {
        var signature = "public async " + responseImpl + " " + _endpointMethodName + "(Guid id)";
        var method = (IMethodDeclaration)Factory.CreateTypeMemberDeclaration(signature);
        
        var methodBody = Factory.CreateEmptyBlock();
        // Unlike the query-string variant, this name is not pluralized, e.g. Order gives order.
        var scalarTypeName = StringUtil.PascalToCamel(responseType.GetScalarType().GetClrName().ShortName);
        methodBody.AddStatementBefore(Factory.CreateStatement("var " + scalarTypeName + " = await _mediator.Send(new "+_request.DeclaredName+"(id));"));

        AddConvertStatement(responseType, convertMethod, methodBody, scalarTypeName);
        method.SetBody(methodBody);
        return method;
    }
    
    private IMethodDeclaration CreateCommandMethod(string responseImpl, IClassDeclaration controller, IType responseType, IMethodDeclaration convertMethod)
    {
        var signature = "public async " + responseImpl + " " + _endpointMethodName + "()";
        var method = (IMethodDeclaration)Factory.CreateTypeMemberDeclaration(signature);
        // A command with an Id property gets an extra id parameter, matching the {id} route
        // template GetHttpMethodAttribute adds for HttpPut.
        var idProp = _request.PropertyDeclarations.FirstOrDefault(x => x.DeclaredName == "Id");
        if (idProp is not null)
        {
            var idParam = Factory.CreateParameterDeclaration(method, ParameterKind.VALUE, false, false, idProp.Type, StringUtil.PascalToCamel(idProp.DeclaredName));
            method.AddParameterDeclarationBefore(idParam);
        }

        var attribute = new AttributesFactory(controller).CreateAttribute("Microsoft.AspNetCore.Mvc.FromBodyAttribute");
        // The command parameter's type is built from the request's full CLR name in the request's
        // own module.
        var commandType = TypeFactory.CreateTypeByCLRName(_request.DeclaredElement.GetClrName().FullName, _request.GetPsiModule());
        var commandParam = Factory.CreateParameterDeclaration(method, ParameterKind.VALUE, false, false, commandType, "command");
        commandParam.AddAttributeBefore(attribute);
        
        method.AddParameterDeclarationBefore(commandParam);
        
        CreateMethodBody(method, responseType, convertMethod);
        return method;
    }

    /// <summary>
    /// Three shapes: with a convert method the result is stored and converted, with a response but
    /// no convert method it is returned directly, and with no response the send is only awaited.
    /// </summary>
    private void CreateMethodBody(IMethodDeclaration method, IType responseType, IMethodDeclaration convertMethod)
    {
        var methodBody = Factory.CreateEmptyBlock();
        
        if (responseType is not null)
        {
            if (convertMethod is not null)
            {
                var varName = StringUtil.PascalToCamel(responseType.GetScalarType().GetClrName().ShortName);
                methodBody.AddStatementBefore(Factory.CreateStatement("var "+varName+" = await _mediator.Send(command);"));
                AddConvertStatement(responseType, convertMethod, methodBody, varName);
            }
            else
            {
                methodBody.AddStatementBefore(Factory.CreateStatement("return await _mediator.Send(command);"));
            }
        }
        else
        {
            methodBody.AddStatementBefore(Factory.CreateStatement("await _mediator.Send(command);"));
        }
        method.SetBody(methodBody);
    }

    private void AddConvertStatement(IType responseType, IDeclaration convertMethod,
        IStatementsOwner body, string varName)
    {
        // The convert method always takes and returns arrays. A single value is wrapped in a
        // collection expression and unwrapped with First(), e.g. Convert([order]).First(). With no
        // convert method the value is returned as it is.
        body.AddStatementBefore(convertMethod is null
            ? Factory.CreateStatement("return " + varName + ";")
            : responseType is IArrayType
            ? Factory.CreateStatement("return " + convertMethod.DeclaredName + "(" + varName + ");")
            : Factory.CreateStatement("return " + convertMethod.DeclaredName + "([" + varName + "]).First();"));
    }

    /// <summary>
    /// Returns null when no DTO declaration was produced. Otherwise the convert method always works
    /// on arrays, so a single response type T becomes T[].
    /// </summary>
    private IMethodDeclaration CreateConvertMethod(IClassLikeDeclaration controller, IType requestResponseType, ITypeDeclaration returnType)
    {
        if (returnType is null)
        {
            return null;
        }
        
        var arrayType = requestResponseType as IArrayType ?? TypeFactory.CreateArrayType(requestResponseType, 1);
        
        // An existing method is reused when its name contains Convert, one of its parameters has
        // the same element type and its return element type is the DTO. This keeps one convert
        // method per response and DTO pair.
        var existingConvertMethod = controller.MethodDeclarations.FirstOrDefault(x =>
            {
                return x.ParameterDeclarations.Any(p =>
                           p.Type.GetScalarType()?.GetClrName().FullName ==
                           arrayType.GetScalarType()?.GetClrName().FullName)
                       && x.DeclaredName.Contains("Convert")
                       && x.Type.GetScalarType()?.GetClrName().FullName ==
                       returnType.DeclaredElement?.GetClrName().FullName;
            }
        );
        if (existingConvertMethod is not null)
            return existingConvertMethod;

        // With parent class Order and response Product, this builds private <Dto>[]
        // ConvertOrder(Product[] order), where the parameter name comes from the parent class, not
        // the response type.
        var convertMethod = (IMethodDeclaration)Factory.CreateTypeMemberDeclaration("private "+returnType.DeclaredName+"[] Convert"+_parentClassName+"()");
        var convertParam = Factory.CreateParameterDeclaration(convertMethod, ParameterKind.VALUE, false, false, arrayType, StringUtil.PascalToCamel(_parentClassName));
        convertMethod.AddParameterDeclarationBefore(convertParam);
        

        var body = Factory.CreateEmptyBlock();
        // Each element is passed to the DTO's constructor, e.g. return order.Select(x => new
        // <Dto>(x)).ToArray();.
        var returnStatement = Factory.CreateStatement("return "+convertParam.DeclaredName+".Select(x => new "+returnType.DeclaredName+"(x)).ToArray();");
        body.AddStatementBefore(returnStatement);
        convertMethod.SetBody(body);

        return convertMethod;
    }
    
    /// <summary>
    /// Picks the action's return type in order: no response gives Task, a Guid gives
    /// Task&lt;Guid&gt;, a non-solution type keeps its own name, and otherwise the DTO name is
    /// used, with [] kept for array responses.
    /// </summary>
    private string GetResponseImpl()
    {
        var responseType = GetResponseType();
        if (responseType is null)
        {
            return "Task";
        }

        if (responseType.IsGuid())
        {
            return "Task<Guid>";
        }
        
        if (!IsDtoNeeded())
        {
            return "Task<" + responseType.GetPresentableName(CSharpLanguage.Instance) + ">";
        }

        var responseClrName = responseType.GetScalarType().GetClrName();
        var responseClass = _solution.GetClass(responseClrName.FullName);
        var responseTypeImpl = CreateDto(responseClass);
        return responseType is IArrayType 
            ? "Task<" + responseTypeImpl.DeclaredElement.GetClrName().ShortName + "[]>" 
            : "Task<" + responseTypeImpl.DeclaredElement.GetClrName().ShortName + ">";
    }

    private IType GetResponseType()
    {
        // For class GetOrderQuery : IRequest<Order> this walks the first base type usage and takes
        // its first type argument, Order. Each step is null-conditional, so a missing piece yields
        // null.
        var baseClassTypeNode = _request.SuperTypeUsageNodes.FirstOrDefault()?.FirstChild;
        var typeUsage = baseClassTypeNode?.GetContainingNode<IUserTypeUsage>();
        var responseType = typeUsage?.ScalarTypeName.TypeArgumentList?.TypeArguments.FirstOrDefault();
        return responseType;
    }
    
    /// <summary>
    /// True for a class declared in the solution, or an array of one. A type declared outside it,
    /// e.g. string or Guid[], gets no DTO.
    /// </summary>
    private bool IsDtoNeeded()
    {
        var responseType = GetResponseType();
        return (responseType.IsClassType() || responseType is IArrayType)
               && _solution.GetClass(responseType.GetScalarType().GetClrName().FullName)?.GetSingleDeclaration() is not null;
    }

    /// <summary>
    /// Builds the DTO with DtoImplFactory in the controller namespace and saves it, then returns
    /// the DTO file's first class for use as the convert target.
    /// </summary>
    private IClassDeclaration CreateDto(IClass @class)
    {
        var model = (IClassDeclaration)@class.GetSingleDeclaration();
        var dtoImplFactory = new DtoImplFactory(model, _codeGenSettings, _solution, Namespace);
        var dto = dtoImplFactory.CreateImplementation();
        var dtoName = @class.ShortName + "Dto.cs";
        // With parent Order and class Product the path is
        // <SolutionDirectory>/<ControllersImplProject>/Controllers.Order/Dtos/ProductDto.cs, where
        // the folder name itself contains the dot.
        var dtoPath = _solution.SolutionDirectory / _codeGenSettings.ControllersImplProject / ControllersFolderName /  "Dtos"/dtoName;
        var fileProcessor = new FileProcessor();
        fileProcessor.Save(dto, _solution, dtoPath);
        return dto.File.Descendants<IClassDeclaration>().First();
    }

    private IAttribute GetHttpMethodAttribute(IMethodDeclaration method)
    {
        var attributeFactory = new AttributesFactory(method);
        // Commands with an Id property map to HttpPut("{id}") and all other commands to HttpPost.
        // By-id queries map to HttpGet("{id}") and other queries to a plain HttpGet.
        if (IsCommand)
        {
            return _request.PropertyDeclarations.Any(x => x.DeclaredName == "Id") 
                ? attributeFactory.CreateAttribute("Microsoft.AspNetCore.Mvc.HttpPutAttribute",
                    new AttributeValue(ConstantValue.String("{id}", method.GetPsiModule())))
                : attributeFactory.CreateAttribute("Microsoft.AspNetCore.Mvc.HttpPostAttribute");
        }
        
        if (IsQuery)
        {
            return IsByIdOnly
                ? attributeFactory.CreateAttribute("Microsoft.AspNetCore.Mvc.HttpGetAttribute",
                    new AttributeValue(ConstantValue.String("{id}", method.GetPsiModule())))
                : attributeFactory.CreateAttribute("Microsoft.AspNetCore.Mvc.HttpGetAttribute");
        }

        // A request whose name contains neither Command nor Query gets no verb attribute.
        return null;
    }

    private FileGenerationResult GetController()
    {
        // First throws when no PSI module belongs to a project named ControllersImplProject.
        var module = _solution.GetPsiServices().Modules.GetModules()
            .First(x => x.ContainingProjectModule?.Name == _codeGenSettings.ControllersImplProject);

        var factory = CSharpElementFactory.GetInstance(module, true);
        var controllerFullName = _codeGenSettings.ControllersImplProject + ".Controllers." + _parentClassName +"."+ControllerName;
        // The lookup uses the Controllers.<Parent> namespace, e.g.
        // <Project>.Controllers.Order.OrderController, so only a controller in that namespace is
        // reused.
        var existingController = _solution.GetClass(controllerFullName);
        
        if (existingController is not null)
        {
            var srcFile = existingController.GetSingleOrDefaultSourceFile();
            // The existing controller's text is parsed into a new file and paired with its source
            // file, so edits are made to this copy.
            var file = factory.CreateFile(srcFile?.Document.GetText());
            var existingResult = new FileGenerationResult(file, srcFile);
            AddDtoUsingDirectives(existingResult.File, factory);
            return existingResult;
        }
        
        var namespaceName = Namespace;
        var attributeRoute = StringUtil.PascalToCamel(_parentClassName);
        // $0 is replaced by ControllerName, and the route is the camel-cased parent name, e.g.
        // Order gives [Route("/api/order")]. The template declares only the IMediator field and
        // its constructor.
        var endpointImpl = factory.CreateFile("namespace " + namespaceName + ";\r\n\r\n[Route(\"/api/"+attributeRoute+"\")]\r\npublic class $0 : ControllerBase\r\n{\r\n    private readonly IMediator _mediator;\r\n    \r\n    public $0(IMediator mediator)\r\n    {\r\n        _mediator = mediator;\r\n    }\r\n}", ControllerName);
        endpointImpl.AddImport(factory.CreateUsingDirective("Microsoft.AspNetCore.Mvc"));
        endpointImpl.AddImport(factory.CreateUsingDirective("MediatR"));
        // Imports the request's namespace so the generated action can name the request type.
        endpointImpl.AddImport(factory.CreateUsingDirective(_request.GetContainingNamespaceDeclaration().DeclaredName));
       
        // The null source file marks a controller that does not exist yet.
        var controller = new FileGenerationResult(endpointImpl, null);
        AddDtoUsingDirectives(controller.File, factory);
        return controller;
    }
    
    /// <summary>
    /// Both imports are added only when a DTO is needed and only when the file does not already
    /// import the namespace: the Dtos namespace for the DTO and the response type's namespace for
    /// the convert method's parameter.
    /// </summary>
    private void AddDtoUsingDirectives(ICSharpFile file, CSharpElementFactory factory)
    {
        var dtosNamespace = $"{Namespace}.Dtos";
        if (IsDtoNeeded() && !file.UsingDirectivesHasNamespace(dtosNamespace))
        {
            file.AddImport(factory.CreateUsingDirective(dtosNamespace));
        }

        var responseNamespace = GetResponseType()?.GetScalarType().GetClrName().GetNamespaceName();
        if (IsDtoNeeded() && !file.UsingDirectivesHasNamespace(responseNamespace))
        {
            file.AddImport(factory.CreateUsingDirective(responseNamespace));
        }
    }
}
