/*
 * Base class for request generators: derived classes supply ClassName and RequestPostfix, and the
 * shared settings come from the constructor. CreateRequest makes a file holding an empty request
 * class that implements IRequest, placed in namespace CommandQueriesImplProject.{Plural}.
 * CreateConstructor then adds a constructor that takes and assigns every property already on that
 * class.
 */
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Util;

namespace StarterKitDevelopment.CreateRequest;

public abstract class RequestImplFactory
{
	protected readonly CodeGenSettings CodeGenSettings;
	
	protected abstract string RequestPostfix { get; }
	protected abstract string ClassName { get; }

	private string FolderName => ClassName.Pluralize();

	protected RequestImplFactory(CodeGenSettings codeGenSettings)
	{
		CodeGenSettings = codeGenSettings;
	}

	/// <summary>
	/// Each property becomes a camel-cased parameter and an assignment; property Id gives parameter
	/// id and "Id = id;".
	/// </summary>
	protected void CreateConstructor(IClassDeclaration request, CSharpElementFactory factory)
	{
		var constructor = factory.CreateConstructorDeclaration();
		foreach (var property in request.PropertyDeclarations)
		{
			var name = property.DeclaredName.PascalToCamel();
			constructor.AddParameterDeclarationBefore(ParameterKind.VALUE, property.Type, name, null);

			var propAssignment = factory.CreateStatement($"{GetPropertyAssignment(property, name)};");
			constructor.Body.AddStatementBefore(propAssignment, null);
		}

		request.AddClassMemberDeclaration(constructor);
	}

	protected ICSharpFile CreateRequest(CSharpElementFactory factory, string actionName, bool returnsCollection = false,
		string returnType = null)
	{
		var className = returnsCollection ? ClassName.Pluralize() : ClassName;
		// returnType "Order" gives "<Order[]>" for collections and "<Order>" otherwise; a null
		// returnType gives plain IRequest.
		var responseTypeArgument = returnType != null ? returnsCollection ? $"<{returnType}[]>" : $"<{returnType}>" : "";
		
		var request = factory.CreateFile($@"namespace {CodeGenSettings.CommandQueriesImplProject}.{FolderName};

public class {actionName}{className}{RequestPostfix} : IRequest{responseTypeArgument}
{{
}}");
		return request;
	}

	private string GetPropertyAssignment(IPropertyDeclaration property, string parameterName,
		bool cloneValueObjects = false)
	{
		// Finds the full CLR name of the base class of the property's type; any missing link in
		// the chain makes it null.
		var baseName = property.DeclaredElement
			?.ReturnType.GetClassTypeInstance()
			?.Element.GetBaseClassType()
			?.GetTypeElement()
			?.GetClrName().FullName;

		// CreateConstructor never sets cloneValueObjects, so constructors built here always use
		// plain assignment.
		if (cloneValueObjects && (baseName == CodeGenSettings.EnumValueFullyQualifiedName ||
		                          baseName == CodeGenSettings.ValueObjectFullyQualifiedName))
		{
			return $"{property.DeclaredName} = {parameterName}.Clone()";
		}

		return $"{property.DeclaredName} = {parameterName}";
	}
}
