using System;
using System.Collections.Generic;

namespace DotNetEx.IO {
    /// <summary>
    /// A path policy whose settings a caller sets; every setting starts unset.
    /// </summary>
    public class PathPolicy : IPathPolicy {
        /// <summary>
        /// The paths of the running system, with every setting filled.
        /// </summary>
        public static readonly PathPolicy Default;

        /// <summary>
        /// Used wherever a path has no policy. It starts as Default.
        /// </summary>
        public static IPathPolicy Current;

        public bool? IsIgnoreCase { get; set; }
        public bool? IsMultiExtention { get; set; }
        public bool? IsRemoveTrailExtentionSeparator { get; set; }
        public bool? IsRemoveWhitespaceFromRoot { get; set; }

        public IList<char> DirectorySeparators { get; set; }
        public IList<char> ExtentionSeparators { get; set; }
        public IList<char> InvalidChars { get; set; }

        public string RelativeCurrentDirectoryName { get; set; }
        public string RelativeParentDirectoryName { get; set; }
        public string RootParsePattern { get; set; }
        public string RootParsePatternRootGroupName { get; set; }
        public string RootParsePatternPathGroupName { get; set; }

        static PathPolicy() {
            bool isWindows = OperatingSystem.IsWindows();
            List<char> separators = new List<char>();
            separators.Add(System.IO.Path.DirectorySeparatorChar);
            if (System.IO.Path.AltDirectorySeparatorChar != System.IO.Path.DirectorySeparatorChar)
                separators.Add(System.IO.Path.AltDirectorySeparatorChar);

            // The root group takes the system's root together with its separator: "/" here, and
            // a drive such as "C:\" or a lone separator on Windows.
            Default = new PathPolicy() {
                IsIgnoreCase = isWindows || OperatingSystem.IsMacOS(),
                IsMultiExtention = false,
                IsRemoveTrailExtentionSeparator = isWindows,
                IsRemoveWhitespaceFromRoot = true,
                DirectorySeparators = separators,
                ExtentionSeparators = new List<char>(new char[] { '.' }),
                InvalidChars = new List<char>(System.IO.Path.GetInvalidPathChars()),
                RelativeCurrentDirectoryName = ".",
                RelativeParentDirectoryName = "..",
                RootParsePattern = isWindows
                    ? @"^(?<root>\s*([a-z]\s*:\s*)?[\\/]?)(?<relation>.*)$"
                    : @"^(?<root>\s*/?)(?<relation>.*)$",
                RootParsePatternRootGroupName = "root",
                RootParsePatternPathGroupName = "relation"
            };
            Current = Default;
        }
    }
}
