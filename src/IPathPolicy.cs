using System.Collections.Generic;

namespace DotNetEx.IO {
    /// <summary>
    /// The rules a Path is parsed, compared and written under. A null setting is unset, and
    /// PathPolicy.Default decides it then.
    /// </summary>
    public interface IPathPolicy {
        bool? IsIgnoreCase { get; }
        bool? IsMultiExtention { get; }
        bool? IsRemoveTrailExtentionSeparator { get; }
        bool? IsRemoveWhitespaceFromRoot { get; }

        IList<char> DirectorySeparators { get; }
        IList<char> ExtentionSeparators { get; }
        IList<char> InvalidChars { get; }

        string RelativeCurrentDirectoryName { get; }
        string RelativeParentDirectoryName { get; }
        string RootParsePattern { get; }
        string RootParsePatternRootGroupName { get; }
        string RootParsePatternPathGroupName { get; }
    }
}
