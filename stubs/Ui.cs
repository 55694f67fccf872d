// Stand-in for Rider's SDK (not the real SDK): the dialog controls and the dialog host that src/ calls. See README.md.
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;
using JetBrains.Util.Media;

namespace JetBrains.Rider.Model.UIAutomation
{
    public enum GridOrientation { Vertical }
    public enum BeSizingType { Fill, Fit, WrapContent }

    public abstract class BeControl { }

    public sealed class BeGrid(IReadOnlyList<BeControl> children) : BeControl
    {
        public IReadOnlyList<BeControl> Children { get; } = children;
    }

    public sealed class BeRichText : BeControl { }

    public sealed class BeCheckbox(string text) : BeControl
    {
        public string Text { get; } = text;
        public Property<bool?> Property { get; } = new(text, false);
    }

    public sealed class BeTextBox : BeControl
    {
        public Property<string> Text { get; } = new(nameof(BeTextBox), "");
    }

    public sealed class BeDialog(BeControl content) : BeControl
    {
        public BeControl Content { get; } = content;
        internal Action OnOk { get; set; }
        internal Property<bool> OkEnabled { get; set; }

        /// <summary>The user presses OK: its handler runs when its enabled property allows it.</summary>
        public void PressOk()
        {
            if (OkEnabled?.Value != false) OnOk?.Invoke();
        }
    }
}

namespace JetBrains.IDE.UI
{
    public interface IDialogHost
    {
        void Show(Func<Lifetime, BeDialog> makeDialog, Lifetime lifetime);
    }

    /// <summary>Makes the dialog and hands it to the host's user; with no user the dialog is cancelled.</summary>
    public sealed class DialogHost : IDialogHost
    {
        public Action<BeDialog> User { get; set; }
        public void Show(Func<Lifetime, BeDialog> makeDialog, Lifetime lifetime) => User?.Invoke(makeDialog(lifetime));
    }
}

namespace JetBrains.IDE.UI.Extensions
{
    public static class BeControls
    {
        /// <summary>
        /// Orientation and sizing are ignored and only the children are kept, unlike Rider's grid,
        /// which lays them out.
        /// </summary>
        public static BeGrid GetGrid(GridOrientation orientation, params (BeControl, BeSizingType)[] controls) =>
            new(controls.Select(c => c.Item1).ToList());

        /// <summary>
        /// The text, style and colours are ignored, so the control shows nothing, unlike Rider's
        /// rich text.
        /// </summary>
        public static BeRichText GetRichText(string text, JetFontStyles? style = null, JetRgbaColor? foreground = null, JetRgbaColor? background = null, bool wrap = false) =>
            new();

        public static BeCheckbox GetCheckBox(string text, string id) => new(text);

        public static BeTextBox GetTextBox(this Lifetime lifetime) => new();

        public static Property<string> GetTextLive(this BeTextBox textBox, Lifetime lifetime) => textBox.Text;

        /// <summary>
        /// The title and id are dropped, unlike Rider, where the title heads the dialog.
        /// </summary>
        public static BeDialog GetDialog(this BeControl content, string title, string id) => new(content);

        public static BeDialog WithOkButton(this BeDialog dialog, Lifetime lifetime, Action onOk, Property<bool> enabled = null)
        {
            dialog.OnOk = onOk;
            dialog.OkEnabled = enabled;
            return dialog;
        }
    }
}
