/*
 * Reads one or two paths from the command line, turns each into a DotNetEx.IO Path and prints the
 * first path's parts, absolute system file path and existence. With a second argument it also
 * prints their combination, intersection, relation and equality.
 */
using System;

namespace DotNetEx.IO.Example {
    /// <summary>
    /// Prints what DotNetEx.IO.Path makes of the paths typed on the command line.
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            // Without a path argument, prints the usage to standard error and exits with code 1.
            if (args.Length < 1) {
                Console.Error.WriteLine("usage: dotnet run --project example -- PATH [OTHER]");
                return 1;
            }

            // Parsed under PathPolicy.Current, as the paths have no policy of their own.
            Path path = args[0];
            Console.WriteLine("root: " + path.Root.ToString());
            Console.WriteLine("relation: " + path.Relation.ToString());
            Console.WriteLine("name: " + path.Name.ToString());
            Console.WriteLine("extension: " + path.Extention.ToString());
            Console.WriteLine("parent: " + path.Parent.ToString());
            Console.WriteLine("absolute file path: " + path.AsAbsoluteSystemFilePath);
            Console.WriteLine("exists: " + path.Exists);

            // Arguments after the second are ignored.
            if (1 < args.Length) {
                Path other = args[1];
                Console.WriteLine("combined: " + (path + other).ToString());
                Console.WriteLine("intersect: " + path.Intersect(other).ToString());
                Console.WriteLine("relation to: " + path.RelationTo(other).ToString());
                Console.WriteLine("equal: " + (path == other));
            }
            return 0;
        }
    }
}
