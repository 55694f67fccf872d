// Stand-in for Rider's SDK (not the real SDK): platform types that src/ calls (zones, resources, locks, data flow, utilities). See README.md.
using System.Reflection;
using System.Resources;
using JetBrains.Lifetimes;

namespace JetBrains.Application.BuildScript.Application.Zones
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ZoneMarkerAttribute : Attribute { }

    public interface IRequire<TZone> { }
}

namespace JetBrains.Application.UI.Options.OptionPages
{
    public interface IToolsOptionsPageImplZone { }
}

namespace JetBrains.ReSharper.Psi.CSharp
{
    public interface ILanguageCSharpZone { }
}

namespace JetBrains.Util
{
    public interface IUserDataHolder { }

    public interface ILogger { }

    public readonly record struct Pair<TFirst, TSecond>(TFirst First, TSecond Second);

    public static class StringUtil
    {
        public static string Join(IEnumerable<string> items, string separator) => string.Join(separator, items);
    }

    public static class CollectionUtil
    {
        public static T SingleItem<T>(this IEnumerable<T> items) => items.Single();
    }
}

namespace JetBrains.Util.Logging
{
    public static class Logger
    {
        private sealed class NamedLogger : JetBrains.Util.ILogger { }

        /// <summary>
        /// The name is ignored and the returned logger has no members, so nothing is logged; the
        /// platform's loggers write under the given category.
        /// </summary>
        public static JetBrains.Util.ILogger GetLogger(string name) => new NamedLogger();
    }
}

namespace JetBrains.Util.Media
{
    public readonly struct JetRgbaColor { }
}

namespace JetBrains.UI.RichText
{
    public enum JetFontStyles { Regular }
}

namespace JetBrains.TextControl
{
    public interface ITextControl { }
}

namespace JetBrains.Application.Progress
{
    public interface IProgressIndicator { }

    public sealed class SimpleTaskExecutor
    {
        public static readonly SimpleTaskExecutor Instance = new();
    }
}

namespace JetBrains.ReSharper.Resources.Shell
{
    /// <summary>Locks are plain disposables here: the stand-in runs on one thread.</summary>
    public static class WriteLockCookie
    {
        public static IDisposable Create() => new JetBrains.ReSharper.Psi.Cookie();
    }

    public static class ReadLockCookie
    {
        public static IDisposable Create() => new JetBrains.ReSharper.Psi.Cookie();
    }
}

namespace JetBrains.DataFlow
{
    public sealed class Property<T>
    {
        public Property(string id, T value) => Value = value;
        public T Value { get; set; }
        public void SetValue(T value) => Value = value;
    }

    public static class PropertyExtensions
    {
        /// <summary>Runs the handler for the current value when there is one.</summary>
        public static void WhenNotNull<T>(this Property<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class
        {
            // Only the value present now is handled, once, with the caller's lifetime; the
            // platform's WhenNotNull also reacts to later values, each with a lifetime that ends
            // when the value changes.
            if (property.Value != null) handler(lifetime, property.Value);
        }
    }
}

namespace JetBrains.Application.I18n
{
    public class JetResourceManager(ResourceManager manager)
    {
        public virtual string GetString(string name) => manager.GetString(name);
    }

    public sealed class ErrorJetResourceManager() : JetResourceManager(null)
    {
        public static readonly ErrorJetResourceManager Instance = new();
        public override string GetString(string name) => $"<{name}: no resources>";
    }

    public sealed class CultureContextComponent
    {
        public static readonly JetBrains.DataFlow.Property<CultureContextComponent> Instance = new(nameof(CultureContextComponent), new CultureContextComponent());

        /// <summary>Reads the named embedded .resources of the assembly.</summary>
        public JetResourceManager CreateResourceManager(string name, Assembly assembly) => new(new ResourceManager(name, assembly));
    }
}
