/*
 * Generates MediatR query files for an aggregate class: Get{Name}Query, which carries the Id, and
 * GetAll{Plural}Query, which carries optional Ids. Each query contains a nested Handler that calls
 * the repository. CreateQuery first writes the repository interface and adapter, then builds each
 * selected query through the base class's CreateRequest. It then adds properties, a constructor,
 * the handler and using directives. The text is written to
 * CommandQueriesImplProject/{Plural}/{RequestName}.cs, and the written paths are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using JetBrains.ReSharper.Resources.Shell;
using StarterKitDevelopment.Common;
using StarterKitDevelopment.CreateRepository;
using StarterKitDevelopment.File;

namespace StarterKitDevelopment.CreateRequest;

public class QueryImplFactory : RequestImplFactory
{
	private readonly IClassDeclaration _class;
	private readonly ISolution _solution;
	private readonly VirtualFileSystemPath _parentPath;
	private readonly bool _getAll;
	private readonly bool _getById;

	private string FolderName => _class.DeclaredName.Pluralize();
	protected override string ClassName => _class.DeclaredName;
	protected override string RequestPostfix => "Query";

	/// <summary>
	/// getById and getAll pick which queries are generated; parentPath is the folder that receives
	/// the repository interface.
	/// </summary>
	public QueryImplFactory(IClassDeclaration @class, ISolution solution, CodeGenSettings codeGenSettings,
		bool getAll, bool getById, VirtualFileSystemPath parentPath) : base(codeGenSettings)
	{
		_class = @class;
		_solution = solution;
		_parentPath = parentPath;
		_getAll = getAll;
		_getById = getById;
	}

	/// <summary>
	/// Paths come back by-id first, then get-all; if both flags are false the array is empty, but
	/// the repository is still written.
	/// </summary>
	public VirtualFileSystemPath[] CreateQuery()
	{
		var paths = new List<VirtualFileSystemPath>();
		EnsureRepositoryExists();
		// The using declaration holds the read lock until CreateQuery returns, covering both
		// generators.
		using var cookie = ReadLockCookie.Create();
		if (_getById)
			paths.Add(CreateGetByIdImplementation());

		if (_getAll) paths.Add(CreateGetAllImplementation());
		return paths.ToArray();
	}

	private VirtualFileSystemPath CreateGetByIdImplementation()
	{
		// First throws if no module's project name equals CommandQueriesImplProject.
		var module = _solution.GetPsiServices().Modules.GetModules()
			.First(x => x.ContainingProjectModule?.Name == CodeGenSettings.CommandQueriesImplProject);
		var factory = CSharpElementFactory.GetInstance(module);

		// For class Order this creates "public class GetOrderQuery : IRequest<Order>".
		var request = CreateRequest(factory, "Get", false, _class.DeclaredName);
		var getByIdRequest = request.Descendants<IClassDeclaration>().First();
		// Id must be added before CreateConstructor, which builds parameters only from properties
		// already on the request.
		AddIdProp(getByIdRequest);
		CreateConstructor(getByIdRequest, factory);

		var handler = CreateHandler(factory, getByIdRequest.DeclaredName);
		var cSharpElementFactory = CSharpElementFactory.GetInstance(request);
		// The factory replaces $0 with ClassName, so Order yields Handle(GetOrderQuery query, ...)
		// returning _orderRepository.ByIdAsync(query.Id). ToLower lowercases the whole name
		// ("OrderLine" becomes "_orderlineRepository"), which matches the field CreateHandler
		// declares.
		var handleMethod = (IMethodDeclaration)cSharpElementFactory.CreateTypeMemberDeclaration(
			@$"public async Task<$0> Handle(Get$0Query query, CancellationToken cancellationToken)
{{
   return await _{ClassName.ToLower()}Repository.ByIdAsync(query.Id);
}}", ClassName);
		handler.AddClassMemberDeclaration(handleMethod);
		
		
		// The handler is nested inside the request class, so both live in one file.
		getByIdRequest.AddClassMemberDeclaration(handler);

		AddImports(request, cSharpElementFactory);

		var path =
			(((_solution.SolutionDirectory / CodeGenSettings.CommandQueriesImplProject) / ClassName.Pluralize()) /
				$"{getByIdRequest.NameIdentifier.Name}.cs");
		// Written straight to disk, not through FileProcessor.
		path.WriteAllText(request.GetText());
		return path;
	}

	private VirtualFileSystemPath CreateGetAllImplementation()
	{
		var getAllReturnType = ClassName + "[]";
		using (ReadLockCookie.Create())
		{
			var module = _solution.GetPsiServices().Modules.GetModules()
				.First(x => x.ContainingProjectModule?.Name == CodeGenSettings.CommandQueriesImplProject);
			var factory = CSharpElementFactory.GetInstance(module);

			// With returnsCollection set, the name is pluralized: Order gives "GetAllOrdersQuery :
			// IRequest<Order[]>".
			var request = CreateRequest(factory, "GetAll", true, _class.DeclaredName);
			var getAllRequest = request.Descendants<IClassDeclaration>().First();
			AddIdsProp(getAllRequest, factory);
			// Uses a hand-written constructor instead of CreateConstructor, so the parameter stays
			// nullable IEnumerable<Guid> named ids.
			CreateGetAllConstructor(getAllRequest, factory);

			var cSharpElementFactory = CSharpElementFactory.GetInstance(request);

			var handler = CreateHandler(factory, getAllRequest.DeclaredName, getAllReturnType);
			// Names are interpolated directly here rather than passed as $ placeholders.
			var handleMethod = (IMethodDeclaration)cSharpElementFactory.CreateTypeMemberDeclaration(
				@$"public async Task<{getAllReturnType}> Handle({getAllRequest.DeclaredName} query, CancellationToken cancellationToken)
{{
   return await _{ClassName.ToLower()}Repository.GetAllAsync(query.Ids);
}}");
			handler.AddClassMemberDeclaration(handleMethod);
			
			getAllRequest.AddClassMemberDeclaration(handler);


			AddImports(request, factory);

			var path =
				(((_solution.SolutionDirectory / CodeGenSettings.CommandQueriesImplProject) /
					ClassName.Pluralize()) / $"{getAllRequest.NameIdentifier.Name}.cs");
			path.WriteAllText(request.GetText());
			return path;
		}
	}

	/// <summary>
	/// The final using imports the aggregate's own namespace so the handler's return type resolves;
	/// the ! assumes the class sits inside a namespace declaration.
	/// </summary>
	private void AddImports(ICSharpFile file, CSharpElementFactory classFactory)
	{
		file.AddImport(classFactory.CreateUsingDirective("System"));
		file.AddImport(classFactory.CreateUsingDirective("System.Threading"));
		file.AddImport(classFactory.CreateUsingDirective("System.Threading.Tasks"));
		file.AddImport(classFactory.CreateUsingDirective("MediatR"));
		file.AddImport(classFactory.CreateUsingDirective(_class.GetContainingNamespaceDeclaration()!.DeclaredName));
	}

	private void EnsureRepositoryExists()
	{
		// The query flags are passed in the positions where the dialog action passes its by-id and
		// get-all choices, with the add choice set to false.
		var repositoryImplFactory =
			new RepositoryImplFactory(_class, CodeGenSettings, _getById, false, _getAll, _solution);

		var repositoryInterface = repositoryImplFactory.CreateInterface();
		var interfaceName = $"I{_class.NameIdentifier!.Name}Repository";
		var interfacePath = (_parentPath / $"{interfaceName}.cs");

		var repositoryAdapter = repositoryImplFactory.CreateImplementation();
		var adapterName = $"{_class.NameIdentifier!.Name}RepositoryAdapter";
		var repoAdapterPath = (((((_solution.SolutionDirectory /
		                           CodeGenSettings.InfrastructureProject) /
		                          CodeGenSettings.DataAccessFolder) / CodeGenSettings.RepositoryImplFolder) /
		                        $"{adapterName}.cs"));

		var fileProcessor = new FileProcessor();
		fileProcessor.Save(repositoryInterface, _solution, interfacePath);
		fileProcessor.Save(repositoryAdapter, _solution, repoAdapterPath);
	}

	private void CreateGetAllConstructor(IClassDeclaration request, CSharpElementFactory factory)
	{
		var constructor = (IConstructorDeclaration)factory.CreateTypeMemberDeclaration(
			@$"public {request.DeclaredName}(IEnumerable<Guid>? ids)
{{
   Ids = ids;
}}");
		request.AddClassMemberDeclaration(constructor);
	}

	/// <summary>
	/// $0 is ClassName, $1 its lowercase form, and $2 the response type, which defaults to
	/// ClassName. withUnitOfWork adds a unit-of-work field, parameter and assignment, but both
	/// callers in this file leave it false.
	/// </summary>
	private IClassDeclaration CreateHandler(CSharpElementFactory factory, string requestName,
		string returnType = null, bool withUnitOfWork = false)
	{
		var handler = (IClassDeclaration)factory.CreateTypeMemberDeclaration(
			@$"internal class Handler : IRequestHandler<{requestName}, $2>
{{
    private readonly I$0Repository _$1Repository;
    {(withUnitOfWork ? "private readonly IUnitOfWork _unitOfWork;" : "")}
    
    public Handler(I$0Repository $1Repository{(withUnitOfWork ? ", IUnitOfWork unitOfWork" : "")})
    {{
        _$1Repository = $1Repository;
        {(withUnitOfWork ? "_unitOfWork = unitOfWork;" : "")}
    }}
}}", ClassName, ClassName.ToLower(), returnType ?? ClassName);

		return handler;
	}

	private void AddIdProp(IClassLikeDeclaration request)
	{
		// Only a property named exactly "Id" is copied; if there is none, the request gets no Id
		// property.
		var idProp = _class.PropertyDeclarations.FirstOrDefault(x => x.DeclaredName == "Id");
		if (idProp != null)
			request.AddClassMemberDeclaration(idProp.Copy());
	}

	private void AddIdsProp(IClassLikeDeclaration request, CSharpElementFactory factory)
	{
		// Get-only, so it can be set only by the constructor added in CreateGetAllConstructor.
		var idProp = (IPropertyDeclaration)factory.CreateTypeMemberDeclaration(@$"IEnumerable<Guid>? Ids {{ get; }}");
		request.AddClassMemberDeclaration(idProp);
	}
}
