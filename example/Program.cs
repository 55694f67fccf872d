// Does Rider's part for the plug-in, on the SDK stand-in in stubs/: opens a solution, puts the caret,
// offers the context actions as the Alt+Enter menu would, and runs one, answering its dialog.
using System.Reflection;
using JetBrains.IDE.UI;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.ContextActions;
using JetBrains.ReSharper.Feature.Services.CSharp.ContextActions;
using JetBrains.Rider.Model.UIAutomation;
using StarterKitDevelopment;
using StarterKitDevelopment.Example;

if (args.Length < 3 || args[2].Split(':') is not [var lineText, var columnText])
{
    Console.Error.WriteLine("usage: <solution.sln> <file.cs> <line>:<column> [<action text> [answers...]]");
    return 2;
}

var solution = Solution.Open(args[0]);
var (line, column) = (int.Parse(lineText), int.Parse(columnText));
var offered = Host.Offered(solution, args[1], line, column);
if (args.Length == 3)
{
    offered.ToList().ForEach(a => Console.WriteLine(a.Text));
    return 0;
}

var action = offered.FirstOrDefault(a => a.Text == args[3]);
if (action == null)
{
    Console.Error.WriteLine($"\"{args[3]}\" is not offered at {line}:{column}. Offered there:");
    offered.ToList().ForEach(a => Console.Error.WriteLine("  " + a.Text));
    return 1;
}

foreach (var path in Host.Run(solution, action, args[4..]))
    Console.WriteLine(Path.GetRelativePath(solution.SolutionDirectory.FullPath, path));
return 0;

namespace StarterKitDevelopment.Example
{
    public static class Host
    {
        /// <summary>Creates every context action of the plug-in for the caret and keeps those whose IsAvailable holds.</summary>
        public static IReadOnlyList<ContextActionBase> Offered(Solution solution, string file, int line, int column)
        {
            var source = solution.GetSourceFile(file) ?? throw new ArgumentException($"{file} is no source file of the solution");
            var lines = source.Document.GetText().Split('\n');
            var offset = lines.Take(line - 1).Sum(l => l.Length + 1) + column - 1;
            var provider = new CSharpContextActionDataProvider(solution, source, offset);
            return typeof(CodeGenSettings).Assembly.GetTypes()
                .Where(t => t.GetCustomAttribute<ContextActionAttribute>() != null)
                .Select(t => (ContextActionBase)Activator.CreateInstance(t, provider))
                .Where(a => a.IsAvailable(null))
                .ToList();
        }

        /// <summary>Runs the action as Rider does; a dialog gets the answers and OK. Gives the files that the run wrote or changed.</summary>
        public static IReadOnlyList<string> Run(Solution solution, ContextActionBase action, IReadOnlyList<string> answers)
        {
            var before = Snapshot(solution);
            solution.GetComponent<DialogHost>().User = dialog =>
            {
                Answer(dialog.Content, answers);
                dialog.PressOk();
            };
            action.Execute(solution, null);
            return Snapshot(solution).Where(f => !before.TryGetValue(f.Key, out var old) || old != f.Value)
                .Select(f => f.Key).Order().ToList();
        }

        /// <summary>A checkbox is ticked when its text is among the answers; a text box gets the first answer.</summary>
        private static void Answer(BeControl control, IReadOnlyList<string> answers)
        {
            switch (control)
            {
                case BeGrid grid:
                    foreach (var child in grid.Children) Answer(child, answers);
                    break;
                case BeCheckbox checkbox:
                    checkbox.Property.Value = answers.Contains(checkbox.Text);
                    break;
                case BeTextBox textBox:
                    textBox.Text.Value = answers.FirstOrDefault() ?? "";
                    break;
            }
        }

        private static Dictionary<string, string> Snapshot(Solution solution) =>
            Directory.EnumerateFiles(solution.SolutionDirectory.FullPath, "*", SearchOption.AllDirectories)
                .ToDictionary(f => f, System.IO.File.ReadAllText);
    }
}
