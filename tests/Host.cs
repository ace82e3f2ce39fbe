using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Underlay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Underlay.Tests
{
    /// <summary>Runs the host stand-in with typed input, as a user at its command line would.</summary>
    internal static class Host
    {
        public static readonly UnderlayFileDescriptor Dwf = new UnderlayFileDescriptor(typeof(DwfDefinition), typeof(DwfReference), "DWF", new[] { "dwf" });
        public static readonly UnderlayFileDescriptor Dgn = new UnderlayFileDescriptor(typeof(DgnDefinition), typeof(DgnReference), "DGN", new[] { "dgn" });

        public static string Sample(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "samples")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "samples", name);
        }

        /// <summary>A file of the given lines in a new temporary folder.</summary>
        public static string TempFile(string name, params string[] lines)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, name), lines);
            return Path.Combine(dir, name);
        }

        /// <summary>Starts the host on the drawing (null: an unnamed one), types the lines and returns what it printed.</summary>
        public static string Run(string drawing, params string[] lines)
        {
            return Capture(() => CadHost.Program.Main(drawing == null
                ? new[] { typeof(LocalResources).Assembly.Location }
                : new[] { typeof(LocalResources).Assembly.Location, drawing }), lines);
        }

        public static string Capture(Action action, params string[] lines)
        {
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }
    }
}
