/*
 * Offers a context action that turns the class under the caret into a value object. IsAvailable
 * shows it only for a class with no base types or one whose HasSuperType check matches the
 * configured value-object name. Executing builds a Transact, which snapshots the class's
 * properties in source order. Under one write lock it then adds the base type, adjusts setters,
 * and adds constructors, a Clone method and GetEqualityComponents. The snapshot order sets the
 * order of constructor parameters, Clone arguments and equality components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.TextControl;
using JetBrains.Util;
using JetBrains.Application.Progress;
using StarterKitDevelopment.Common;

namespace StarterKitDevelopment.ValueObject;

[ContextAction(
  Group = "C#",
  Priority = -10,
  ResourceType = typeof(Resources),
  NameResourceName = nameof(Resources.ValueObjectContextActionText),
  DescriptionResourceName = nameof(Resources.ValueObjectContextActionText)
)]
public class ValueObjectContextAction : ContextActionBase
{
    private readonly ICSharpContextActionDataProvider _provider;

    public ValueObjectContextAction(ICSharpContextActionDataProvider provider)
    {
        _provider = provider;
    }

    public override string Text => Resources.ValueObjectContextActionText;

    public override bool IsAvailable(IUserDataHolder cache)
    {
        // The selected declaration is cast rather than requested as a class, so a caret on a
        // member declaration inside the class yields null and hides the action.
        var classDeclaration = _provider.GetSelectedElement<IDeclaration>(true, true) as IClassDeclaration;

        if (classDeclaration is null) return false;

        var codeGenSettings = _provider.Solution.GetComponent<CodeGenSettings>();

        // A class that has other base types but fails the HasSuperType check is not offered the
        // action.
        return !classDeclaration.SuperTypes.Any() || classDeclaration.HasSuperType(codeGenSettings.ValueObjectFullyQualifiedName);
    }

    protected override Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress)
    {
      // Invoke returns null in every case, so nothing runs on the text control after the
      // transaction.
      return new Transact(_provider, solution, progress).Invoke();
    }

    class Transact
    {
      private readonly ICSharpContextActionDataProvider _provider;
      private ISolution _solution;
      private IProgressIndicator _progress;

      public Transact(ICSharpContextActionDataProvider provider, ISolution solution, IProgressIndicator progress)
      {
        _provider = provider;
        _solution = solution;
        _progress = progress;
        // Taken once, before any edits, and sorted by document offset so later steps see
        // properties in source order; it is not re-read after the class changes.
        Props = Class
          .PropertyDeclarations
          .OrderBy(x => x.GetDocumentStartOffset().Offset)
          .ToArray();
      }

      IReadOnlyCollection<IPropertyDeclaration> Props { get; }

      /// <summary>
      /// Re-resolved from the caret on every access rather than stored.
      /// </summary>
      IClassDeclaration Class => _provider.GetSelectedElement<IClassDeclaration>(true, true);
      IClassBody Body => Class.Children<IClassBody>().SingleItem();

      public Action<ITextControl> Invoke()
      {
        if (Class is null) return null;

        // Every edit below runs under this single write lock, released when Invoke returns.
        using var writeCookie = WriteLockCookie.Create();
        Class.AddBaseType(_solution.GetComponent<CodeGenSettings>().ValueObjectFullyQualifiedName);
        EnsurePropsHaveProtectedSetter();
        // Runs before EnsurePublicConstructorExists; being protected, the empty constructor is not
        // counted by that check.
        Class.AddEmptyProtectedConstructor();
        EnsurePublicConstructorExists();
        AddCloneMethod();
        CreateEqualityComponentsMethod();
        return null;
      }

      void EnsurePropsHaveProtectedSetter()
      {
        var factory = CSharpElementFactory.GetInstance(Class);

        foreach (var prop in Props)
        {
          var accessorDeclarations = prop.AccessorDeclarations;

          // A property is skipped when it already has a non-getter accessor whose access rights
          // compare lower than private. A private one is made protected. Otherwise a protected
          // init accessor is added after its first accessor.
          if (accessorDeclarations.Any(x => x.Kind != AccessorKind.GETTER && x.GetAccessRights() < AccessRights.PRIVATE)) continue;
          var privateSetter = accessorDeclarations.FirstOrDefault(x => x.Kind != AccessorKind.GETTER);
          if (privateSetter is not null)
          {
            privateSetter.SetAccessRights(AccessRights.PROTECTED);
            continue;
          }

          var newAccessor = factory.CreateAccessorDeclaration(CSharpAccessorKind.INIT, false);
          newAccessor.SetAccessRights(AccessRights.PROTECTED);
          prop.AddAccessorDeclarationAfter(newAccessor, accessorDeclarations.FirstOrDefault());
        }
      }

      void AddCloneMethod()
      {
        var factory = CSharpElementFactory.GetInstance(Class);
        // The Clone body returns a constructor invocation built from the snapshot properties, so
        // its arguments follow their source order.
        var declaration = factory.CreateMethodDeclaration("Clone", Class);
        declaration.SetAccessRights(AccessRights.PUBLIC);
        var statement = factory.CreateReturnStatement(factory.CreateConstructorInvocationStatement(Props.ToArray()));
        declaration.Body.AddStatementAfter(statement, null);
        Class.AddOrReplaceMethodDeclaration(declaration);
      }

      void CreateEqualityComponentsMethod()
      {
        var factory = CSharpElementFactory.GetInstance(Class);

        // Emits one yield return per property; properties Amount and Currency give yield return
        // Amount; and yield return Currency;.
        var declaration = (IMethodDeclaration) factory.CreateTypeMemberDeclaration("protected override IEnumerable<object?> GetEqualityComponents()");
        var block = factory.CreateEmptyBlock();

        foreach (var prop in Props)
        {
          var statement = factory.CreateStatement($"yield return {prop.DeclaredName};");
          block.AddStatementBefore(statement, null);
        }

        declaration.SetBody(block);
        Class.AddOrReplaceMethodDeclaration(declaration);
      }

      void EnsurePublicConstructorExists()
      {
        if (HasPublicConstructor()) return;
        CreatePublicConstructor();
      }

      void CreatePublicConstructor()
      {
        var factory = CSharpElementFactory.GetInstance(Class);

        var constructor = factory.CreateConstructorDeclaration();
        constructor.SetAccessRights(AccessRights.PUBLIC);
        constructor.SetName(Class.DeclaredName);

        foreach (var prop in Props)
        {
          // For a property Amount of type decimal this adds parameter decimal amount and the
          // statement Amount = amount;.
          var name = StringUtil.PascalToCamel(prop.DeclaredName);
          constructor.AddParameterDeclarationBefore(ParameterKind.VALUE, prop.Type, name, null);
          var statement = factory.CreateStatement($"{prop.DeclaredName} = {name};");
          constructor.Body.AddStatementBefore(statement, null);
        }

        Class.AddOrReplaceConstructorDeclaration(constructor);
      }

      bool HasPublicConstructor()
      {
        return Class.ConstructorDeclarations.Any(IsPublicConstructor);
      }

      /// <summary>
      /// A public constructor counts only when its parameter count equals the class's current
      /// property count; a public parameterless constructor on a two-property class does not, so a
      /// full one is still generated.
      /// </summary>
      bool IsPublicConstructor(IConstructorDeclaration constructor)
      {
        return constructor.GetAccessRights() == AccessRights.PUBLIC
               && constructor.ParameterDeclarations.Count == Class.PropertyDeclarations.Count;
      }
    }
}
