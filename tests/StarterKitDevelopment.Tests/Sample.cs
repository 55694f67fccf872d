using JetBrains.ProjectModel;
using StarterKitDevelopment.Example;

namespace StarterKitDevelopment.Tests;

/// <summary>A fresh copy of example/Shop, opened and driven as the example drives it.</summary>
public sealed class Sample : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "shop-" + Guid.NewGuid().ToString("N"));
    private readonly Solution _solution;

    /// <param name="edits">Each rewrites a file of the copy, or writes a new one from "", before the solution is opened.</param>
    public Sample(params (string File, Func<string, string> Edit)[] edits)
    {
        var root = AppContext.BaseDirectory;
        while (!System.IO.File.Exists(Path.Combine(root, "StarterKitDevelopment.sln"))) root = Path.GetDirectoryName(root)!;
        var source = Path.Combine(root, "example", "Shop");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_directory, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            System.IO.File.Copy(file, target);
        }
        foreach (var (file, edit) in edits)
        {
            var path = Path.Combine(_directory, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, edit(System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : ""));
        }
        _solution = Solution.Open(Path.Combine(_directory, "Shop.sln"));
    }

    public IReadOnlyList<string> Offered(string file, int line, int column) =>
        Host.Offered(_solution, Path.Combine(_directory, file), line, column).Select(a => a.Text).ToList();

    /// <summary>Runs the action offered at the caret; gives the files it wrote or changed, relative to the solution.</summary>
    public IReadOnlyList<string> Run(string file, int line, int column, string action, params string[] answers)
    {
        var offered = Host.Offered(_solution, Path.Combine(_directory, file), line, column);
        var written = Host.Run(_solution, offered.Single(a => a.Text == action), answers);
        return written.Select(p => Path.GetRelativePath(_directory, p).Replace('\\', '/')).ToList();
    }

    public string Read(string file) => System.IO.File.ReadAllText(Path.Combine(_directory, file)).Replace("\r\n", "\n");

    public string[] Files(string folder) =>
        Directory.GetFiles(Path.Combine(_directory, folder)).Select(Path.GetFileName).ToArray()!;

    public static int Count(string text, string part) => text.Split(part).Length - 1;

    public void Dispose() => Directory.Delete(_directory, true);
}
