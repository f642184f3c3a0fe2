// Does AutoCAD's part, as no AutoCAD runs here: loads the plug-in and runs each command named on
// the command line, as a user would type it at AutoCAD's command line.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

var plugIn = typeof(Compiler_Functions.Commands).Assembly;
foreach (var name in args)
{
    var method = plugIn.GetTypes().SelectMany(t => t.GetMethods()).FirstOrDefault(m =>
        string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, name, StringComparison.OrdinalIgnoreCase));
    if (method == null)
    {
        Console.WriteLine("Unknown command \"{0}\".", name);
        continue;
    }
    method.Invoke(Activator.CreateInstance(method.DeclaringType), null);
    Console.WriteLine();
}
