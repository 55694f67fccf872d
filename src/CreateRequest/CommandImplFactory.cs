/*
 * Generates the C# source of a MediatR command for a public method of an aggregate class. The
 * result is a command class that holds the method's parameters as properties, plus a nested
 * Handler that loads or creates the aggregate through its repository, calls the method and commits
 * a unit of work. CreateImplementation picks the path. A static method is treated as a factory:
 * its handler adds the new aggregate and returns its Guid Id. An instance method gets an Id
 * property and a handler that loads the aggregate by that Id. Both paths fill the command class in
 * the same order and finish by adding using directives.
 */
using System;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace StarterKitDevelopment.CreateRequest
{
    public class CommandImplFactory : RequestImplFactory
    {
        private readonly IMethodDeclaration _method;
        private readonly ISolution _solution;

        protected override string ClassName => Class?.DeclaredName;

        /// <summary>
        /// The method's parent is the class body and its parent is the class declaration; for a
        /// method not declared directly in a class this is null, and so is ClassName.
        /// </summary>
        private IClassDeclaration Class => _method.Parent?.Parent as IClassDeclaration;
        protected override string RequestPostfix => "Command";

        public CommandImplFactory(IMethodDeclaration method, CodeGenSettings codeGenSettings, ISolution solution)
            : base(codeGenSettings)
        {
            _method = method;
            _solution = solution;
        }


        public ICSharpFile CreateImplementation()
        {
            // First throws when no PSI module belongs to the project named by
            // CommandQueriesImplProject, so that project must exist in the solution; the element
            // factory is bound to that module.
            var module = _solution.GetPsiServices().Modules.GetModules().First(x => x.ContainingProjectModule?.Name == CodeGenSettings.CommandQueriesImplProject);
            var factory = CSharpElementFactory.GetInstance(module);

            // A null declared element counts as non-static and goes down the update path.
            return _method.DeclaredElement?.IsStatic ?? false
                ? CreateNewLikeImplementation(factory)
                : CreateUpdateLikeImplementation(factory);
        }


        private ICSharpFile CreateUpdateLikeImplementation(CSharpElementFactory factory)
        {
            var file = CreateRequest(factory, _method.DeclaredName, returnType: null);

            var commandClass = file.Descendants<IClassDeclaration>().First();
            // The Id property is added before CreateProps runs, so a parameter that Pascal-cases
            // to Id finds it and is skipped rather than duplicated.
            CreateIdProp(commandClass, factory);
            CreateProps(commandClass, factory);
            CreateConstructor(commandClass, factory);
            var handlerNode = CreateUpdateLikeHandler(factory, commandClass.DeclaredName);
            commandClass.AddClassMemberDeclaration(handlerNode);
            AddImports(file, factory);

            return file;
        }

        private ICSharpFile CreateNewLikeImplementation(CSharpElementFactory factory)
        {
            // The request is declared with a Guid result because the new-like handler returns the
            // created aggregate's Id.
            var file = CreateRequest(factory, _method.DeclaredName, returnType: "Guid");

            var commandClass = file.Descendants<IClassDeclaration>().First();
            CreateProps(commandClass, factory);
            CreateConstructor(commandClass, factory);
            var handlerNode = CreateNewLikeHandler(factory, commandClass.DeclaredName, "Guid", true);
            commandClass.AddClassMemberDeclaration(handlerNode);
            AddImports(file, factory);

            return file;
        }

        private void AddImports(ICSharpFile file, CSharpElementFactory classFactory)
        {
            file.AddImport(classFactory.CreateUsingDirective("System"));
            file.AddImport(classFactory.CreateUsingDirective("System.Threading"));
            file.AddImport(classFactory.CreateUsingDirective("System.Threading.Tasks"));
            file.AddImport(classFactory.CreateUsingDirective("MediatR"));
            // Imports the namespace of the aggregate class so the generated handler can name the
            // aggregate type.
            file.AddImport(classFactory.CreateUsingDirective(Class.GetContainingNamespaceDeclaration().DeclaredName));
        }


        private IClassDeclaration CreateUpdateLikeHandler(CSharpElementFactory factory, string requestName)
        {
            // The element factory fills $0 with ClassName and $1 with its camel-cased form; for a
            // class Order this gives IOrderRepository _orderRepository and a constructor taking
            // orderRepository and unitOfWork.
            var handlerNode = (IClassDeclaration)factory.CreateTypeMemberDeclaration(@"internal class Handler : IRequestHandler<" + requestName + @">
{
    private readonly I$0Repository _$1Repository;
    private readonly IUnitOfWork _unitOfWork;
    
    public Handler(I$0Repository $1Repository, IUnitOfWork unitOfWork)
    {
        _$1Repository = $1Repository;
        _unitOfWork = unitOfWork;
    }
}", ClassName, StringUtil.PascalToCamel(ClassName));

            // The aggregate is loaded from command.Id, so the Id is left out of the method call's
            // arguments.
            var handleMethodParameters = GetHandleMethodParametersWithoutId();
            
            // For class Order and method Ship(reason) the body becomes var order = await
            // _orderRepository.ByIdAsync(command.Id); order.Ship(command.Reason); followed by the
            // commit.
            var handleMethod = (IMethodDeclaration) factory.CreateTypeMemberDeclaration(@"public async Task Handle(" + requestName + @" command, CancellationToken cancellationToken)
{
   var $1 = await _$1Repository.ByIdAsync(command.Id);
   
   $1." + _method.DeclaredName + $"({handleMethodParameters});" + @"
   
   await _unitOfWork.CommitAsync();
}", ClassName, StringUtil.PascalToCamel(ClassName));
            handlerNode.AddClassMemberDeclaration(handleMethod);
            return handlerNode;
        }

        private IClassDeclaration CreateNewLikeHandler(CSharpElementFactory factory, string requestName, string returnType, bool withUnitOfWork = false)
        {
            // withUnitOfWork adds the IUnitOfWork field, constructor parameter and assignment;
            // when false, the empty strings leave blank lines in the template.
            var handlerNode = (IClassDeclaration)factory.CreateTypeMemberDeclaration(@"internal class Handler : IRequestHandler<" + requestName + ", " + returnType + @">
{
    private readonly I$0Repository _$1Repository;
    " + (withUnitOfWork ? "private readonly IUnitOfWork _unitOfWork;" : "")+ @"
    
    public Handler(I$0Repository $1Repository" + (withUnitOfWork ? ", IUnitOfWork unitOfWork" : "")+ @")
    {
        _$1Repository = $1Repository;
        " + (withUnitOfWork ? "_unitOfWork = unitOfWork;" : "")+ @"
    }
}", ClassName, StringUtil.PascalToCamel(ClassName));

            var handleMethodParameters = GetHandleMethodParameters();
            
            // Here $0 names the aggregate type itself, so for Order.Create(name) the body is var
            // order = Order.Create(command.Name); followed by AddAsync, CommitAsync and return
            // order.Id.
            var handleMethod = (IMethodDeclaration) factory.CreateTypeMemberDeclaration(@"public async Task<" + returnType + "> Handle(" + requestName + @" command, CancellationToken cancellationToken)
{
   var $1 = $0." + _method.DeclaredName + $"({handleMethodParameters});" + @"
   
   await _$1Repository.AddAsync($1);
   await _unitOfWork.CommitAsync();
   
   return $1.Id;
}", ClassName, StringUtil.PascalToCamel(ClassName));
            handlerNode.AddClassMemberDeclaration(handleMethod);
            return handlerNode;
        }

        private string GetHandleMethodParameters()
        {
            var parameters = _method.ParameterDeclarations;
            // Each parameter becomes command.<PascalName>, joined with commas; parameters (amount,
            // note) give "command.Amount, command.Note", matching the properties CreateProps
            // makes, and no parameters give an empty string.
            return JetBrains.Util.StringUtil.Join(parameters.Select(x => $"command.{StringUtil.CamelToPascal(x.DeclaredName)}"), ", ");
        }

        private string GetHandleMethodParametersWithoutId()
        {
            var parameters = _method.ParameterDeclarations;
            // Only a parameter whose declared name is exactly Id is dropped; the comparison runs
            // on the name before Pascal-casing.
            return JetBrains.Util.StringUtil.Join(parameters.Where(x=> x.DeclaredName != "Id").Select(x => $"command.{StringUtil.CamelToPascal(x.DeclaredName)}"), ", ");
        }

        private void CreateIdProp(IClassDeclaration command, CSharpElementFactory factory)
        {
            // The declaration is parsed with an empty accessor list and a getter is then added,
            // giving public Guid Id { get; }.
            var prop = (IPropertyDeclaration) factory.CreateTypeMemberDeclaration("Guid Id { }");
            prop.SetAccessRights(AccessRights.PUBLIC);
            var getter = factory.CreateAccessorDeclaration(AccessorKind.GETTER, false);
            prop.AddAccessorDeclarationBefore(getter);
            command.AddClassMemberDeclaration(prop);
        }

        private void CreateProps(IClassDeclaration command, CSharpElementFactory factory)
        {
            foreach (var parameter in _method.ParameterDeclarations)
            {
                // Property types are copied from the method parameters and names Pascal-cased, so
                // the properties line up with GetHandleMethodParameters.
                // A parameter named id is already served by the Id property.
                var name = StringUtil.CamelToPascal(parameter.DeclaredName);
                // Checks the properties already on the command class, which covers the Id property
                // and any earlier parameter with the same Pascal-cased name.
                if (command.PropertyDeclarations.Any(x => x.DeclaredName == name)) continue;
                var prop = factory.CreatePropertyDeclaration(parameter.Type, name);
                prop.SetAccessRights(AccessRights.PUBLIC);
                var getter = factory.CreateAccessorDeclaration(AccessorKind.GETTER, false);
                prop.AddAccessorDeclarationBefore(getter);

                command.AddClassMemberDeclaration(prop);
            }
        }
    }
}
