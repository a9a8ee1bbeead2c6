// The short example host: it does Rhino's part for the Melvivex.Rhino plug-in and no more. It runs
// the UI loop on the headless Eto platform, loads the plug-in, opens one new document, then takes
// lines from standard input (see README.md).
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.Runtime;

Thread ui = new(UiLoop.Run) { Name = "UI" };
ui.Start();
PlugIn? plugin = null;
Dictionary<string, Command> commands = new(StringComparer.OrdinalIgnoreCase);
UiLoop.Invoke(() =>
{
    HeadlessPlatform platform = new();
    Eto.Platform.Initialize(platform);
    new Eto.Forms.Application(platform).Attach();
    Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Melvivex.Rhino.dll"));
    plugin = (PlugIn)Activator.CreateInstance(assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(PlugIn))))!;
    string error = "";
    if (plugin.Load(ref error) != LoadReturnCode.Success) throw new InvalidOperationException("The plug-in failed to load: " + error);
    foreach (Type type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Command)) && !type.IsAbstract))
    {
        Command command = (Command)Activator.CreateInstance(type)!;
        commands[command.EnglishName] = command;
    }
    RhinoDoc.Create("");
});

string? line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
{
    string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string argument = words.Length > 1 ? words[1].Trim() : "";
    try
    {
        UiLoop.Invoke(() =>
        {
            switch (words[0])
            {
                case "new":
                    RhinoDoc.Create("");
                    break;
                case "open":
                    using (FileStream stream = File.OpenRead(argument))
                        RhinoDoc.Open(argument, document => plugin!.Read(document, stream));
                    break;
                case "save":
                    RhinoDoc document = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("There is no active document.");
                    // Only the plug-in's chunk goes into this file; Rhino saves a full 3dm
                    // document with geometry around each plug-in's data.
                    using (FileStream stream = File.Create(argument)) plugin!.Write(document, stream);
                    document.Name = Path.GetFileName(argument);
                    document.Modified = false;
                    Console.WriteLine($"Saved #{document.RuntimeSerialNumber} to {argument}.");
                    break;
                case "close":
                    (RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("There is no active document.")).Close();
                    break;
                case "activate":
                    (RhinoDoc.FromRuntimeSerialNumber(uint.Parse(argument)) ?? throw new ArgumentException($"There is no document #{argument}.")).Activate();
                    break;
                case "web":
                    string[] parts = argument.Split(' ', 2);
                    HeadlessPlatform.Deliver(int.Parse(parts[0]), parts.Length > 1 ? parts[1] : "");
                    break;
                case "choose":
                    HeadlessPlatform.Choose(argument);
                    break;
                default:
                    if (!commands.TryGetValue(words[0], out Command? command)) throw new ArgumentException($"Unknown command: {words[0]}");
                    Console.WriteLine($"Command {command.EnglishName}: {command.Run(RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("There is no active document."))}");
                    break;
            }
        });
    }
    catch (Exception exception)
    {
        Console.WriteLine(exception.Message);
    }
}
UiLoop.Invoke(plugin!.Shutdown);
UiLoop.Stop();
ui.Join();
