/*
 * Plugin zone marker: its components require the C# language zone and the options-page
 * implementation zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.UI.Options.OptionPages;
using JetBrains.ReSharper.Psi.CSharp;

namespace StarterKitDevelopment
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<ILanguageCSharpZone>, IRequire<IToolsOptionsPageImplZone>
  {
  }
}
