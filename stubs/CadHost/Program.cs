// Stand-in for the CAD host: its command line. Loads the plug-in, runs each command typed at
// "Command:" and ends on QUIT or at the end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace CadHost
{
    public static class Program
    {
        /// <summary>CadHost.exe plug-in.dll [drawing file name]; a file name names the (empty) drawing.</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: CadHost.exe <plug-in dll> [drawing file name]");
                return 2;
            }
            Application.DocumentManager.MdiActiveDocument = new Document(new Database(args.Length > 1 ? Path.GetFullPath(args[1]) : null));
            Dictionary<string, MethodInfo> commands = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName.ToUpperInvariant());
            // Like the host, one instance of a command class serves the document.
            Dictionary<Type, object> instances = new Dictionary<Type, object>();
            while (true)
            {
                Console.Write("\nCommand: ");
                string line = Console.ReadLine();
                if (line != null && Console.IsInputRedirected)
                    Console.WriteLine(line);
                if (line == null || line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                    return 0;
                MethodInfo command;
                if (line.Trim().Length == 0)
                    continue;
                if (!commands.TryGetValue(line.Trim().ToUpperInvariant(), out command))
                {
                    Console.Write("Unknown command \"" + line.Trim() + "\".");
                    continue;
                }
                object instance = null;
                if (!command.IsStatic && !instances.TryGetValue(command.DeclaringType, out instance))
                    instances[command.DeclaringType] = instance = Activator.CreateInstance(command.DeclaringType);
                try
                {
                    command.Invoke(instance, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.Write("\n" + e.InnerException);
                }
            }
        }
    }
}
