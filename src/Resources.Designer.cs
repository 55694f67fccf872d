using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using JetBrains.Application.I18n;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace StarterKitDevelopment {
  [DebuggerNonUserCode]
  public static class Resources {
    private static readonly ILogger ourLog;
    private static Lazy<JetResourceManager> ourResourceManager;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static JetBrains.Application.I18n.JetResourceManager ResourceManager
    {
      get
      {
        Lazy<JetResourceManager> obj = ourResourceManager;
        if (obj == null)
          return ErrorJetResourceManager.Instance;
      	return obj.Value;
      }
    }
    
    public static string ValueObjectContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (ValueObjectContextActionText));
      }
    }
    
    
    public static string CreateRepositoryContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateRepositoryContextActionText));
      }
    }
    
    public static string CreateRepositoryContextActionDescription
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateRepositoryContextActionDescription));
      }
    }
    
    public static string CreateRepositoryContextActionDialogTitle
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateRepositoryContextActionDialogTitle));
      }
    }
    
    public static string EnumValueContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (EnumValueContextActionText));
      }
    }
    
    public static string CreateQueryContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateQueryContextActionText));
      }
    }
    
    public static string CreateQueryContextActionDescription
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateQueryContextActionDescription));
      }
    }
    
    public static string CreateQueryDialogTitle
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateQueryDialogTitle));
      }
    }
    
    public static string CreateCommandContextActionDescription
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateCommandContextActionDescription));
      }
    }
    
    public static string CreateCommandContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateCommandContextActionText));
      }
    }
    
    public static string CreateEndpointContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateEndpointContextActionText));
      }
    }
    
    public static string CreateEndpointContextActionDescription
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateEndpointContextActionDescription));
      }
    }
    
    public static string CreateEndpointContextActionDialogTitle
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateEndpointContextActionDialogTitle));
      }
    }
    
    public static string CreateMigrationContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateMigrationContextActionText));
      }
    }
    
    public static string CreateMigrationContextActionDescription
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateMigrationContextActionDescription));
      }
    }
    
    public static string CreateEntityConfigurationContextActionText
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateEntityConfigurationContextActionText));
      }
    }
    
    public static string CreateEntityConfigurationContextActionDescription
    {
      get
      {
        return ResourceManager.GetString(nameof (CreateEntityConfigurationContextActionDescription));
      }
    }
    
    static Resources()
    {
      ourLog = Logger.GetLogger("StarterKitDevelopment.Resources");
      ourResourceManager = null;
      CultureContextComponent.Instance.WhenNotNull(Lifetime.Eternal, (lifetime, instance) =>
      {
        lifetime.Bracket(
          () =>
          {
            ourResourceManager = new Lazy<JetResourceManager>(() => instance.CreateResourceManager("StarterKitDevelopment.Resources", typeof (Resources).Assembly));
          },
          () =>
          {
            ourResourceManager = null;
          });
      });
    }
  }
}
