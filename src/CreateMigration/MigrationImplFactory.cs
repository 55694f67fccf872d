/*
 * Builds a migration source file for an entity class. The file holds one class carrying a
 * migration attribute with the timestamp, an Up method that creates a table with a column per
 * supported property, and a Down method that deletes that table. CreateImplementation parses the
 * class template through the element factory, then adds Up and Down to it. Column types come from
 * a fixed map keyed by qualified CLR type name. Properties deriving from the configured enum-value
 * or value-object base types are handled separately, and all other properties are left out.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using JetBrains.EntityFramework.Features.Util;
using JetBrains.Metadata.Reader.API;
using JetBrains.ProjectModel;
using StarterKitDevelopment.Common;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using StarterKitDevelopment.File;

namespace StarterKitDevelopment.CreateMigration
{
    public class MigrationImplFactory
    {
        private readonly IClassDeclaration _class;
        private readonly CodeGenSettings _settings;
        private readonly ISolution _solution;
        private readonly string _timeStamp;
        /// <summary>
        /// Each value is the fluent call written after "x =&gt; x" for a column of that type; a key
        /// must match the name produced by GetTypeMappingKey exactly.
        /// </summary>
        private readonly Dictionary<string, string> _typeMappings;

        /// <summary>
        /// The same name goes into the generated class name, Create.Table and Delete.Table, so the
        /// three always agree.
        /// </summary>
        private string TableName => _class.DeclaredName.Pluralize();

        public MigrationImplFactory(
            IClassDeclaration @class,
            CodeGenSettings settings,
            ISolution solution,
            string timeStamp)
        {
            this._class = @class;
            this._settings = settings;
            this._timeStamp = timeStamp;
            this._solution = solution;
            this._typeMappings = this.InitializeTypeMappings();
        }

        private Dictionary<string, string> InitializeTypeMappings() =>
            new Dictionary<string, string>
            {
                { "System.Int32", ".AsInt32()" },
                { "System.Int64",  ".AsInt64()" },
                { "System.Double", ".AsDouble()" },
                { "System.Guid", ".AsGuid()" },
                { "System.DateTimeOffset", ".AsDateTimeOffset()" },
                { "System.Boolean", ".AsBoolean()" },
                { "System.String", ".AsString()" }
            };

        public FileGenerationResult CreateImplementation()
        {
            var factory = CSharpElementFactory.GetInstance(_class);
            var implFile = GetInitialMigration(factory);
            // The template declares a single class, so First returns the migration class that
            // receives Up and Down.
            var result = implFile.Descendants<IClassDeclaration>().First();
            AddUpMethod(result, factory);
            AddDownMethod(result, factory);
            return new FileGenerationResult(implFile);
        }



        public void AddUpMethod(
         IClassDeclaration migration,
         CSharpElementFactory factory)
        {
            var upMethod = (IMethodDeclaration)factory.CreateTypeMemberDeclaration(
                 "public override void Up()");

            var block = factory.CreateEmptyBlock();

            // ProcessProperties returns the whole Create.Table chain ending in a semicolon, so it
            // parses as one statement and becomes the body's only statement.
            var newStatement = factory.CreateStatement(this.ProcessProperties());
            block.AddStatementBefore(newStatement, null);

            upMethod.SetBody(block);

            migration.AddOrReplaceMethodDeclaration(upMethod);
        }


        public void AddDownMethod(
         IClassDeclaration migration,
         CSharpElementFactory factory)
        {
            var downMethod = (IMethodDeclaration)factory.CreateTypeMemberDeclaration(
             $@"public override void Down()
{{
     Delete.Table(""{TableName}"");
}}");
            migration.AddOrReplaceMethodDeclaration(downMethod);
        }

        /// <summary>
        /// The attribute takes the raw timeStamp text, so it must already be a valid numeric
        /// literal or the file will not parse.
        /// </summary>
        private ICSharpFile GetInitialMigration(CSharpElementFactory factory)
        {
            // The namespace comes from settings and the class is named "Add", the table name, then
            // "Table".
            ICSharpFile migrationImpl = factory.CreateFile(
            $@"namespace {_settings.MigrationImplNamespace};

[Migration({_timeStamp})]
public class Add{TableName}Table : Migration
{{
}}");
            var fluentMigratorUsingImport = factory.CreateUsingDirective("FluentMigrator");
            // The using directives are added to the parsed file rather than written into the
            // template text.
            migrationImpl.AddImport(fluentMigratorUsingImport, false);
            var webinexMigrationUsingImport = factory.CreateUsingDirective("Webinex.Migrations");
            migrationImpl.AddImport(webinexMigrationUsingImport, false);
            return migrationImpl;
        }

        private string ProcessProperties()
        {
            StringBuilder stringBuilder = new StringBuilder();

            stringBuilder.AppendLine($"Create.Table(\"{TableName}\")");

            // Each property is tried in order: mapped type, then enum-value supertype, then
            // value-object supertype; the first match wins, and a property matching none adds no
            // column. Properties named Events are excluded before any test.
            foreach (IPropertyDeclaration propertyDeclaration in _class.PropertyDeclarations.Where(x => x.DeclaredName != "Events"))
            {
                if (this.HasTypeMapping(propertyDeclaration))
                {
                    string propSettings = this.GetPropSettings(propertyDeclaration);

                    // Only a property named exactly Id with a Guid type becomes the primary key.
                    // For a non-nullable Guid Id the lines are ".WithColumn("Id", x => x", then
                    // ".AsGuid()", then ".NotNullable().PrimaryKey()", then ")".
                    if (propertyDeclaration.DeclaredName == "Id" && propertyDeclaration.Type.IsGuid())
                    {
                        propSettings += ".PrimaryKey()";
                    }

                    string column = $".WithColumn(\"{propertyDeclaration.DeclaredName}\", x => x";

                    stringBuilder.AppendLine(column);
                    stringBuilder.AppendLine(propSettings);
                    // Append rather than AppendLine, so the next ".WithColumn" or the final
                    // semicolon continues on the same line as this ")".
                    stringBuilder.Append(")");
                }
                else if (propertyDeclaration.HasSuperType(this._settings.EnumValueFullyQualifiedName))
                {
                    this.ProcessEnumValue(stringBuilder, propertyDeclaration);
                }
                else if (propertyDeclaration.HasSuperType(this._settings.ValueObjectFullyQualifiedName))
                {
                    this.ProcessValueObject(stringBuilder, propertyDeclaration);
                }
            }

            // With no qualifying properties the statement is just Create.Table(...) followed by
            // the semicolon.
            stringBuilder.Append(";");

            return stringBuilder.ToString();
        }

        private void ProcessValueObject(
            StringBuilder stringBuilder,
            IPropertyDeclaration propertyDeclaration)
        {
            // The value object's class is found by its full CLR name within the solution, and its
            // first declaration supplies the inner properties.
            IClassDeclaration classObject = (IClassDeclaration)this._solution
                .GetClass(propertyDeclaration.Type.GetScalarType()?.GetClrName().FullName)
                .GetDeclarations()
                .First();

            // As for the entity's own properties, an inner property whose type is not in the map is
            // skipped.
            foreach (IPropertyDeclaration innerPropertyDeclaration in classObject.PropertyDeclarations)
            {
                if (!this.HasTypeMapping(innerPropertyDeclaration))
                {
                    continue;
                }

                string propSetting = this.GetPropSettings(innerPropertyDeclaration);

                // Each column name is the entity's property name, an underscore, and the inner
                // property name. For example, ShippingAddress and City give "ShippingAddress_City".
                string propertyInit = $".WithColumn(\"{propertyDeclaration.DeclaredName}_{innerPropertyDeclaration.DeclaredName}\", x => x\r\n      {propSetting})";

                stringBuilder.AppendLine(propertyInit);
            }
        }

        public void ProcessEnumValue(
            StringBuilder stringBuilder,
            IPropertyDeclaration propertyDeclaration)
        {
            // Enum values are stored as strings of up to 250 characters, with nullability taken
            // from the property's own annotation.
            string configPropType = ".AsString(250)\r\n"
                + this.GetPropertyNullableOption(propertyDeclaration);

            stringBuilder
                    .AppendLine($".WithColumn(\"{propertyDeclaration.DeclaredName}\", x => x\r\n     {configPropType})");
        }

        /// <summary>
        /// Only an explicit nullable annotation gives Nullable; a type that is not annotated, or
        /// whose annotation is unknown, gives NotNullable.
        /// </summary>
        private string GetPropertyNullableOption(IPropertyDeclaration propertyDeclaration) =>
            propertyDeclaration.Type.NullableAnnotation == NullableAnnotation.Annotated
                ? ".Nullable()"
                : ".NotNullable()";

        /// <summary>
        /// When the type cannot be resolved, the lookup key falls back to empty, which no mapping
        /// has.
        /// </summary>
        private string GetTypeMappingKey(IPropertyDeclaration propertyDeclaration) =>
            propertyDeclaration.Type.GetScalarType()
                ?.GetTypeElement()
                ?.GetTypeElementQualifiedName() ?? string.Empty;

        /// <summary>
        /// Callers test this before GetPropSettings, because the dictionary indexer there throws
        /// for a key that is not in the map.
        /// </summary>
        private bool HasTypeMapping(IPropertyDeclaration propertyDeclaration) =>
            this._typeMappings.ContainsKey(this.GetTypeMappingKey(propertyDeclaration));

        /// <summary>
        /// For a property declared as "string?" the result is ".AsString()" and ".Nullable()" on
        /// separate lines.
        /// </summary>
        private string GetPropSettings(IPropertyDeclaration propertyDeclaration) =>
            this._typeMappings[this.GetTypeMappingKey(propertyDeclaration)] + "\r\n" + this.GetPropertyNullableOption(propertyDeclaration);
    }
}
