/*
 * Loads per-solution code-generation settings from an XML file beside the solution file and hands
 * them to the plugin's generators. The constructor derives the path, deserializes the file into
 * the nested Value type, and keeps that object for the component's lifetime. Most public
 * properties forward a string from it; DbContext instead resolves its configured CLR name to a
 * class through the solution's symbol cache. Because reading happens in the constructor, a missing
 * or malformed file makes creating the component fail rather than yielding empty settings.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;

namespace StarterKitDevelopment;

/// <summary>
/// Registered as a solution component, so consumers obtain the per-solution instance via
/// GetComponent&lt;CodeGenSettings&gt;() instead of constructing it.
/// </summary>
[SolutionComponent]
public class CodeGenSettings
{
    private readonly ISolution _solution;
    private readonly Value _value;

    public CodeGenSettings(ISolution solution)
    {
        _solution = solution;
        // For a solution at /repo/Shop.sln the settings file is /repo/Shop.codegen.xml: same
        // directory and base name, with .codegen.xml as the ending.
        var path = solution.SolutionFilePath.FullPath;
        var filePath = Path.Combine(
            Path.GetDirectoryName(path),
            $"{Path.GetFileNameWithoutExtension(path)}.codegen.xml"
        );
        // Fully qualified because inside this namespace a bare File would resolve to the
        // StarterKitDevelopment.File namespace. OpenRead throws FileNotFoundException when the
        // settings file is absent, and the stream is disposed when the constructor ends.
        using var file = System.IO.File.OpenRead(filePath);
        var serializer = new XmlSerializer(typeof(Value));
        _value = (Value) serializer.Deserialize(file);
    }

    /// <summary>
    /// Looks a type up by its full CLR name in the full library symbol scope; the result is null
    /// when nothing matches or the match is not a class, such as an interface.
    /// </summary>
    private IClass GetClass(string name)
    {
        return _solution
                   .GetComponent<ISymbolCache>()
                   .GetSymbolScope(LibrarySymbolScope.FULL, false)
                   .GetTypeElementByCLRName(name)
               as IClass;
    }

    /// <summary>
    /// Not cached: each read repeats the symbol-cache lookup against the current code model.
    /// </summary>
    public IClass DbContext => GetClass(_value.DbContext);
    public string MigrationsImplProject => _value.MigrationsImplProject;
    public string InfrastructureProject => _value.InfrastructureProject;
    public string RepositoryImplFolder => _value.RepositoryImplFolder;
    public string RepositoryImplNamespace => _value.RepositoryImplNamespace;
    public string ValueObjectFullyQualifiedName => _value.ValueObjectFullyQualifiedName;
    public string EnumValueFullyQualifiedName => _value.EnumValueFullyQualifiedName;
    public string CommandQueriesImplProject => _value.CommandQueriesImplProject;
    public string AggregatedRootFullyQualifiedName => _value.AggregatedRootFullyQualifiedName;
    public string ControllersImplProject => _value.ControllersImplProject;
    public string RequestInterface => _value.RequestInterface;
    public string RequestGenericInterface => _value.RequestGenericInterface;
    /// <summary>
    /// The property name differs from its source, which is the MigrationsImplNamespace element in
    /// the XML.
    /// </summary>
    public string MigrationImplNamespace => _value.MigrationsImplNamespace;
    public string ConfigurationImplNamespace => _value.ConfigurationImplNamespace;
    public string ConfigurationImplFolder => _value.ConfigurationImplFolder;
    public string DataAccessFolder => _value.DataAccessFolder;

    /// <summary>
    /// Deserialization target: the root element must be Settings, and each child element is named
    /// after the property it fills.
    /// </summary>
    [XmlRoot("Settings")]
    public class Value
    {
        [XmlElement("ConfigurationImplFolder")]
        public required string ConfigurationImplFolder { get; init; }
        
        [XmlElement("DataAccessFolder")]
        public required string DataAccessFolder { get; init; }

        [XmlElement("ConfigurationImplNamespace")]
        public required string ConfigurationImplNamespace { get; init; }

        [XmlElement("MigrationsImplNamespace")]
        public required string MigrationsImplNamespace { get; init; }

        [XmlElement("MigrationsImplProject")]
        public required string MigrationsImplProject { get; init; }

        [XmlElement("ControllersImplProject")]
        public required string ControllersImplProject { get; init; }

        [XmlElement("RequestGenericInterface")]
        public required string RequestGenericInterface { get; set; }

        [XmlElement("RequestInterface")]
        public required string RequestInterface { get; set; }

        [XmlElement("AggregatedRootFullyQualifiedName")]
        public required string AggregatedRootFullyQualifiedName { get; init; }

        [XmlElement("CommandQueriesImplProject")]
        public required string CommandQueriesImplProject { get; init; }

        [XmlElement("DbContext")]
        public required string DbContext { get; init; }

        [XmlElement("InfrastructureProject")]
        public required string InfrastructureProject { get; init; }

        [XmlElement("RepositoryImplFolder")]
        public required string RepositoryImplFolder { get; init; }

        [XmlElement("RepositoryImplNamespace")]
        public required string RepositoryImplNamespace { get; init; }

        [XmlElement("ValueObjectFullyQualifiedName")]
        public required string ValueObjectFullyQualifiedName { get; init; }

        [XmlElement("EnumValueFullyQualifiedName")]
        public required string EnumValueFullyQualifiedName { get; init; }
    }
}
