/*
 * Rewrites a C# class declaration into an enum-value class. Transact first makes the class derive
 * from the configured generic base, closed over string. It then adds a public static property for
 * each input value, a private static HashSet holding their values, and a protected override that
 * exposes that set. Finally it adds an empty protected constructor, a public constructor that
 * forwards a string to the base, and a Clone method. The property and public-constructor steps
 * look for existing members first, so running it again reuses or replaces them instead of stacking
 * copies.
 */
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using StarterKitDevelopment.Common;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ReSharper.Psi.ExtensionsAPI.Tree;
using JetBrains.ReSharper.Psi.Tree;

namespace StarterKitDevelopment.EnumValue
{
    public class EnumValueTemplate
    {
    private readonly IClassDeclaration _class;
    private readonly CodeGenSettings _settings;
    private readonly IEnumerable<string> _values;
    private IClassBody Body => _class.Body;
    
    private CSharpElementFactory ElementFactory => CSharpElementFactory.GetInstance(_class);

    public EnumValueTemplate(IClassDeclaration @class, CodeGenSettings settings, IEnumerable<string> values)
    {
      _class = @class;
      _settings = settings;
      _values = values;
    }
    
    public void Transact()
    {
      // The base type is built from the CLR name in settings, with System.String as its one type
      // argument.
      var superType = TypeFactory.CreateType(
        TypeFactory.CreateTypeByCLRName(_settings.EnumValueFullyQualifiedName, _class.GetPsiModule()).GetTypeElement(),
        new IType[] { TypeFactory.CreateTypeByCLRName("System.String", _class.GetPsiModule()) });
      
      _class.AddBaseType(superType);

      // AddStaticProperties is a lazy iterator that edits the tree as it is enumerated. ToArray
      // forces every insertion to happen before AddPossibleValues reads the class's properties.
      var properties = AddStaticProperties().ToArray();
      AddPossibleValues(properties);
      _class.AddEmptyProtectedConstructor();
      AddPublicConstructor();
      AddCloneMethod();
    }

    private IEnumerable<IPropertyDeclaration> AddStaticProperties()
    {
      IPropertyDeclaration lastProperty = null;
      foreach (var value in _values)
      {
        // If a property already has this Pascal-cased name, it is reused. This also covers a value
        // repeated in the input: by the second occurrence, the property made for the first is
        // already in the class, so it is yielded twice.
        var propertyName = StringUtil.CapitalizeToPascal(value);
        var currProp = _class.PropertyDeclarations.FirstOrDefault(x => x.DeclaredName == propertyName);
        if (currProp != null)
        {
          lastProperty = currProp;
          yield return currProp;
          continue;
        }
        
        var property = ElementFactory.CreatePropertyDeclaration(TypeFactory.CreateTypeByCLRName(_class.CLRName, _class.GetPsiModule()), value);
        property.SetStatic(true);
        property.SetAccessRights(AccessRights.PUBLIC);
        property.SetName(propertyName);
        // The property body keeps the raw input text as its Value, not the Pascal-cased name, for
        // example new() { Value = "red" }.
        property.SetBodyExpression(ElementFactory.CreateExpression($@"new() {{ Value = ""{value}"" }}"));

        // Each new property goes right after the previous one, so the properties keep their input
        // order. The first one, with no anchor yet, goes before the body's last child.
        if (lastProperty != null)
        {
          lastProperty = ModificationUtil.AddChildAfter(lastProperty, property);
        }
        else
        {
          lastProperty = ModificationUtil.AddChildBefore(Body.LastChild, property);
        }
        
        yield return property;
      }
    }

    private void AddPossibleValues(IPropertyDeclaration[] properties)
    {
      // Any existing POSSIBLE_VALUES is replaced outright by the one rebuilt below. Entries it
      // listed that are not among this run's properties are dropped.
      var possibleValues = _class.PropertyDeclarations.FirstOrDefault(x => x.DeclaredName == "POSSIBLE_VALUES");
      var hasPossibleValues = possibleValues != null;
      
      var type = TypeFactory.CreateType(
        TypeFactory.CreateTypeByCLRName("System.Collections.Generic.HashSet`1", _class.GetPsiModule()).GetTypeElement(),
        new IType[] { TypeFactory.CreateTypeByCLRName("System.String", _class.GetPsiModule()) });
      
      var property = ElementFactory.CreatePropertyDeclaration(type, "POSSIBLE_VALUES");
      property.SetStatic(true);
      property.SetAccessRights(AccessRights.PRIVATE);
      var arrayInit = ElementFactory.CreateCollectionInitializer();
      
      foreach (var propertyDeclaration in properties)
      {
        // $0 is bound to the property's declared element, giving one Name.Value element per
        // property. A duplicated value produces a repeated element, which HashSet's Add ignores at
        // runtime.
        var expression = ElementFactory.CreateExpression("$0.Value", propertyDeclaration.DeclaredElement);
        var init = ElementFactory.CreateCollectionElementInitializer(expression);
        arrayInit.AddElementInitializerBefore(init, null);
      }

      var expressionType = (IObjectCreationExpression) ElementFactory.CreateExpression("new " + type.GetPresentableName(CSharpLanguage.Instance) + "()");
      expressionType.SetInitializer(arrayInit);
      property.SetBodyExpression(expressionType);
      
      if(hasPossibleValues == false)
        ModificationUtil.AddChildBefore(Body.LastChild, property);
      else
        ModificationUtil.ReplaceChild(possibleValues, property);
      
      // The protected override is added only when no PossibleValues property exists yet; its body
      // returns the POSSIBLE_VALUES property built above.
      if(_class.PropertyDeclarations.Any(x => x.DeclaredName == "PossibleValues"))
        return;
      
      var possibleValuesOverride = ElementFactory.CreatePropertyDeclaration(type, "PossibleValues");
      possibleValuesOverride.SetAccessRights(AccessRights.PROTECTED);
      possibleValuesOverride.SetBodyExpression(ElementFactory.CreateExpression("$0", property.DeclaredElement));
      possibleValuesOverride.SetOverride(true);
      ModificationUtil.AddChildBefore(Body.LastChild, possibleValuesOverride);
    }

    private void AddPublicConstructor()
    {
      // Any public constructor with exactly one parameter counts as present, whatever the type of
      // that parameter.
      if (_class.ConstructorDeclarations
        .Any(x => x.GetAccessRights() == AccessRights.PUBLIC
          && x.ParameterDeclarations.Count == 1))
        return;
      
      var constructorDeclaration = ElementFactory.CreateConstructorDeclaration();
      constructorDeclaration.SetAccessRights(AccessRights.PUBLIC);
      constructorDeclaration.SetName(_class.DeclaredName);
      // The generated constructor has the shape public ClassName(string value) : base(value).
      constructorDeclaration.AddParameterDeclarationBefore(ParameterKind.VALUE, CSharpTypeFactory.CreateType("string", _class.GetPsiModule()), "value", null);
      var constructorInitializer = ElementFactory.CreateBaseConstructorInitializer();
      constructorInitializer.AddArgumentBefore(ElementFactory.CreateArgument(ParameterKind.VALUE, ElementFactory.CreateExpression("value")), null);
      constructorDeclaration.SetInitializer(constructorInitializer);
      ModificationUtil.AddChildBefore(Body.LastChild, constructorDeclaration);
    }
    
    private void AddCloneMethod()
    {
      var ef = CSharpElementFactory.GetInstance(_class);
      var method = ef.CreateMethodDeclaration("Clone", _class);
      method.SetAccessRights(AccessRights.PUBLIC);
      // This builds a public Clone method that returns the class type.
      // AddOrReplaceMethodDeclaration is what places it in the class.
      var statement = ef.CreateReturnStatement(ef.CreateConstructorInvocationStatement("Value"));
      method.Body.AddStatementAfter(statement, null);
      _class.AddOrReplaceMethodDeclaration(method);
    }
  }
}
