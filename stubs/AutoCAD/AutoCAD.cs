// A stand-in for AutoCAD's .NET API, which no registry serves and which needs AutoCAD itself to run.
// It holds only the types and members that the plug-in and the example's start call.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database { }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        // The command line is standard output here; the message is written as it is, with no newline.
        public void WriteMessage(string message)
        {
            Console.Out.Write(message);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;

    public class Document
    {
        public Database Database { get; } = new Database();
        public Editor Editor { get; } = new Editor();
    }

    public class DocumentCollection
    {
        // One drawing is always open.
        public Document MdiActiveDocument { get; } = new Document();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
