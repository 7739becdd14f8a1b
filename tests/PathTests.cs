/*
 * Tests DotNetEx.IO.Path by building paths from strings, implicit conversions or explicit
 * PathPolicy instances, then asserting the text of the root, the relation and the parts derived
 * from them. Paths built without a policy fall back to PathPolicy.Current, which starts as
 * Default, so many expectations ("/" roots, upper and lower case as different paths) hold only
 * where Default is neither Windows nor macOS. ChoosesThePolicy changes Current and Default and
 * puts both back in finally blocks, so later tests see the starting settings.
 */
using System.Collections.Generic;
using Xunit;

namespace DotNetEx.IO.Tests {
    /// <summary>
    /// One test a job of DotNetEx.IO.Path, then the rules and error paths they rest on. The
    /// tests share PathPolicy.Current and Default, so they stay in one class and run in turn.
    /// </summary>
    public class PathTests {
        /// <summary>
        /// Separators '/' then '\', "." and "..", and no root pattern, so the whole text is the
        /// relation as it was typed.
        /// </summary>
        private static PathPolicy TwoSeparatorPolicy() {
            // Each call builds a fresh policy, so a test that changes it cannot affect another;
            // the list order is what the separator index arguments pick from, 0 giving '/' and 1
            // giving '\\'.
            return new PathPolicy() {
                DirectorySeparators = new List<char>() { '/', '\\' },
                RelativeCurrentDirectoryName = ".",
                RelativeParentDirectoryName = ".."
            };
        }

        [Fact]
        public void ParsesRootAndRelation() {
            // The implicit conversion attaches no policy, so Current decides the parse.
            Path path = "/usr/local/lib";
            Assert.Equal("/", path.Root.ToString());
            Assert.Equal("usr/local/lib", path.Relation.ToString());
            Assert.Equal("/usr/local/lib", path.ToString());
            Assert.True(path.HasRoot && path.HasRelation);
            // With both a root and a relation, none of the three single-part states applies.
            Assert.False(path.IsEmpty || path.IsRootOnly || path.IsRelativeOnly);

            Path relative = new Path("docs/a.txt", PathPolicy.Default);
            Assert.False(relative.HasRoot);
            Assert.True(relative.IsRelativeOnly);
            Assert.True(new Path("/").IsRootOnly);
            Assert.True(Path.IsNullOrEmpty(null));
            // Under Default, "  " matches the root group as whitespace only;
            // IsRemoveWhitespaceFromRoot clears it, and the relation is empty, so the whole path
            // is empty.
            Assert.True(Path.IsNullOrEmpty(new Path("  ")));
            Assert.True(new Path("  ").IsEmpty);
        }

        [Fact]
        public void ParseRules() {
            // The root group is optional and matches only an uppercase drive letter; the relation
            // group is named "rel", so the group names come from the policy rather than a fixed
            // pair.
            PathPolicy policy = new PathPolicy() {
                IsRemoveTrailExtentionSeparator = true,
                IsRemoveWhitespaceFromRoot = true,
                DirectorySeparators = new List<char>() { '/' },
                ExtentionSeparators = new List<char>() { '.' },
                InvalidChars = new List<char>() { '|' },
                RelativeCurrentDirectoryName = ".",
                RelativeParentDirectoryName = "..",
                RootParsePattern = @"^\s*(?<root>[A-Z]\s*:\s*/?)?(?<rel>.*)$",
                RootParsePatternRootGroupName = "root",
                RootParsePatternPathGroupName = "rel"
            };
            // Invalid characters go, whitespace leaves the root, trailing extension separators
            // are stripped, and "..." keeps its "..".
            Path path = new Path(" C : /a|b. .//.../c.", policy);
            Assert.Equal("C:/", path.Root.ToString());
            // Traced: '|' is removed from "a|b", the element "ab. ." loses its dots and the space
            // between them, the empty element between "//" disappears, "..." becomes "..", and
            // "c." becomes "c".
            Assert.Equal("ab/../c", path.Relation.ToString());

            // Left unset, the trailing separator stays as the default policy says on this system.
            Assert.Equal("c.", new Path("c.", PathPolicy.Default).ToString());

            // An unbalanced group cannot be built as a pattern; the exception carries both the
            // input text and the pattern that failed.
            policy.RootParsePattern = "(";
            Path.RootParseException ex = Assert.Throws<Path.RootParseException>(() => new Path("a/b", policy));
            Assert.Equal("a/b", ex.Path);
            Assert.Equal("(", ex.RootParsePattern);
        }

        [Fact]
        public void ComparesUnderThePolicyCaseRule() {
            Path upper = "/x/A";
            Path lower = "/x/a";
            Assert.True(upper != lower);
            // Ordinal order puts 'A' before 'a', so the upper-case path sorts first.
            Assert.True(Path.Compare(upper, lower) < 0);
            Assert.True(upper.CompareTo("/x/a") < 0);
            Assert.True(lower.CompareTo((object)upper) > 0);
            // A null path sorts before any path.
            Assert.True(Path.Compare(null, upper) < 0);

            // A separate instance with the same text is equal and hashes the same, so equality
            // goes by value.
            Path same = new Path("/x/A");
            Assert.True(upper == same);
            Assert.True(upper.Equals((object)same));
            Assert.True(Path.Equals(upper, "/x/A"));
            Assert.Equal(0, upper.CompareTo(same));
            Assert.Equal(upper.GetHashCode(), same.GetHashCode());

            // Only the case rule is set; the separators come from Default, so "A/b" and "a/B" are
            // compared element by element without regard to case.
            PathPolicy ignoreCase = new PathPolicy() { IsIgnoreCase = true };
            Path a = new Path("A/b", ignoreCase);
            Path b = new Path("a/B", ignoreCase);
            Assert.True(a == b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());

            // The hash follows the ordinal ignore-case rule under any culture, Turkish included.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            // CurrentCulture is per thread, and the finally block restores it even when the
            // assertion fails.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try {
                Assert.Equal(new Path("file", ignoreCase).GetHashCode(), new Path("FILE", ignoreCase).GetHashCode());
            }
            finally {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PolicyConflictThrows() {
            // The two policies are separate instances with every setting unset, yet they still
            // conflict.
            Path a = new Path("a", new PathPolicy());
            Path b = new Path("a", new PathPolicy());
            Assert.Throws<Path.PolicyConflictException>(() => a.Combine(b));
            Path.PolicyConflictException ex = Assert.Throws<Path.PolicyConflictException>(() => a.CompareTo(b));
            // The exception holds the path and the policy themselves, not copies.
            Assert.Same(a, ex.PathA);
            Assert.Same(b.Policy, ex.PolicyB);

            // A path with no policy gives way to the other.
            Assert.True(a == new Path("a"));
        }

        [Fact]
        public void JoinsPaths() {
            Path usr = "/usr";
            Assert.Equal("/usr/lib", (usr + "lib").ToString());
            Assert.Equal("/usr/lib/x", (usr + new Path("lib/x")).ToString());
            Path joined = "/usr" + new Path("share");
            Assert.Equal("/usr/share", joined.ToString());
            // Adding an empty path returns the left operand itself.
            Assert.Same(usr, usr + Path.Empty);

            // Combine changes usr in place; the root of "/x" is dropped and only its relation is
            // appended, giving "/usr/bin/x".
            usr.Combine("bin");
            usr.Combine(new Path("/x"));
            Assert.Equal("/usr/bin/x", usr.ToString());
        }

        [Fact]
        public void ReadsAndReplacesParts() {
            Path path = "/home/u/a.tar.gz";
            Assert.Equal("a.tar.gz", path.Name.ToString());
            // Parent is the relation without its last element, and without the root.
            Assert.Equal("home/u", path.Parent.ToString());
            Assert.Equal(".gz", path.Extention.ToString());
            Assert.Equal(".gz", path.SingleExtention.ToString());
            Assert.Equal(".tar.gz", path.MultiExtention.ToString());
            Assert.True(path.HasParent && path.HasExtention);

            // Setting Extention replaces only the last extension, because Default has
            // IsMultiExtention off.
            path.Extention = ".txt";
            Assert.Equal("/home/u/a.tar.txt", path.ToString());
            // MultiExtention covers ".tar.txt" as a whole, so both extensions give way to ".zip".
            path.MultiExtention = ".zip";
            Assert.Equal("/home/u/a.zip", path.ToString());
            path.SingleExtention = null;
            // Name replaces the whole last element, so the result shows no effect from the
            // extension removal just before.
            path.Name = "b.c";
            Assert.Equal("/home/u/b.c", path.ToString());
            // Setting Parent keeps the root and the name and swaps only what lies between them.
            path.Parent = "srv";
            Assert.Equal("/srv/b.c", path.ToString());
            path.Parent = "srv/www";
            Assert.Equal("/srv/www/b.c", path.ToString());
            path.Relation = "d/e";
            // Clearing the root leaves a relative path, and setting "/" makes it absolute again.
            path.Root = Path.Empty;
            Assert.Equal("d/e", path.ToString());
            path.Root = "/";
            Assert.Equal("/d/e", path.ToString());
        }

        [Fact]
        public void PartRules() {
            // With one element there is no parent, and Parent returns an empty path rather than
            // null.
            Path single = "a";
            Assert.False(single.HasParent);
            Assert.True(single.Parent.IsEmpty);
            // A returned empty part is the caller's own; changing it leaves Path.Empty empty.
            single.Parent.Combine("x");
            Assert.True(Path.Empty.IsEmpty);
            // Setting the parent of a one-element path puts the new element in front of it.
            single.Parent = "p";
            Assert.Equal("p/a", single.ToString());

            // "." and ".." are never read as extensions, and only the last element is searched.
            Assert.False(new Path("x/..").HasExtention);
            Assert.False(new Path("x.d/name").HasExtention);
        }

        [Fact]
        public void Normalizes() {
            // Traced: "//" collapses, "." is dropped, and "c/.." cancels out, leaving "a/b"; the
            // default separator is '/'.
            Path path = new Path("a//b/./c/..", TwoSeparatorPolicy());
            path.RelativeNormalize();
            Assert.Equal("a/b", path.ToString());

            path = new Path("./a\\\\b", TwoSeparatorPolicy());
            path.RelativeNormalize(Path.TargetOption.Relation);
            Assert.Equal("a/b", path.ToString());

            // A requested separator replaces single separators too, not only runs.
            path = new Path("a\\b/c", TwoSeparatorPolicy());
            path.RelativeNormalize(Path.TargetOption.Relation);
            Assert.Equal("a/b/c", path.ToString());

            // The leading ".." has no element before it to cancel and is dropped; index 1 writes
            // '\\'.
            path = new Path("../a//b", TwoSeparatorPolicy());
            path.RelativeNormalize(Path.TargetOption.Relation, 1);
            Assert.Equal("a\\b", path.ToString());

            path = new Path("a\\b/c", TwoSeparatorPolicy());
            path.Root = "/";
            // Target All with index 1 rewrites the root's '/' as well as every separator of the
            // relation.
            path.SeparatorNormalize(Path.TargetOption.All, 1);
            Assert.Equal("\\a\\b\\c", path.ToString());
            path.SeparatorNormalize(Path.TargetOption.Root);
            Assert.Equal("/a\\b\\c", path.ToString());
            path.SeparatorNormalize();
            Assert.Equal("/a/b/c", path.ToString());
            // A separator given as a char is used directly.
            path.SeparatorNormalize(Path.TargetOption.Relation, '\\');
            Assert.Equal("/a\\b\\c", path.ToString());
            // '|' is not one of the policy's separators, so the path stays as it was.
            path.SeparatorNormalize(Path.TargetOption.Relation, '|');
            Assert.Equal("/a\\b\\c", path.ToString());
        }

        [Fact]
        public void Intersects() {
            Path path = "/usr/local/lib";
            Assert.Equal("/usr/local", path.Intersect(new Path("/usr/local/bin")).ToString());
            // Only whole elements count: "/usr/local/lib" and "/usr/share" share the text "/usr/"
            // but only the element "usr".
            Assert.Equal("/usr", path.Intersect("/usr/share").ToString());
            // One path is rooted and the other is not, so nothing is shared.
            Assert.True(path.Intersect("usr/local").IsEmpty);
            // The roots match but no element does, so only the root remains.
            Assert.True(path.Intersect("/var").IsRootOnly);

            // With no directory separators the relation is intersected as plain text.
            PathPolicy noSeparator = new PathPolicy() { IsIgnoreCase = true };
            // The shared start is taken from this path, so its own case "AB" is kept.
            Assert.Equal("AB", new Path("ABcd", noSeparator).Intersect("abXY").ToString());
        }

        [Fact]
        public void WritesRelationTo() {
            Path from = "/a/b/c";
            // Traced: the common part is "/a"; the two remaining elements "b" and "c" each become
            // "..", and then "x" follows.
            Assert.Equal("../../x", from.RelationTo("/a/x").ToString());
            Assert.Equal("d/e", from.RelationTo(new Path("/a/b/c/d/e")).ToString());

            Path twoSeparators = new Path("a/b/c", TwoSeparatorPolicy());
            // "a/./x" is normalized before the comparison, and index 1 joins the result with '\\'.
            Assert.Equal("..\\..\\x", twoSeparators.RelationTo("a/./x", 1).ToString());
            // The argument uses the same policy instance, so no conflict arises.
            Assert.Equal("..\\y", twoSeparators.RelationTo(new Path("a\\b\\y", twoSeparators.Policy), 1).ToString());

            // Without a parent-directory name no relative path can be written.
            Path none = new Path("a", new PathPolicy()).RelationTo("b");
            Assert.True(none.IsEmpty);
            // The result is a new empty path, not the shared Empty instance.
            Assert.NotSame(Path.Empty, none);
        }

        [Fact]
        public void RendersSystemPaths() {
            Path path = "/tmp/./a/../b";
            // The absolute forms resolve "." and ".."; the directory forms end with a separator.
            Assert.Equal("/tmp/b/", path.AsAbsoluteSystemDirectoryPath);
            Assert.Equal("/tmp/b", path.AsAbsoluteSystemFilePath);
            Assert.Equal("/tmp/./a/../b/", path.AsSystemDirectoryPath);
            Assert.Equal("/tmp/./a/../b", path.AsSystemFilePath);
            // A root-only path does not gain a second separator.
            Assert.Equal("/", new Path("/").AsAbsoluteSystemDirectoryPath);

            // Every separator of the policy becomes the system's, whichever comes first.
            Assert.Equal("a/b", new Path("a\\b", TwoSeparatorPolicy()).AsSystemFilePath);
            // "Absolute" here resolves "." without adding a root, so a relative path stays
            // relative.
            Assert.Equal("x/y/", new Path("x\\.\\y", TwoSeparatorPolicy()).AsAbsoluteSystemDirectoryPath);
        }

        [Fact]
        public void AsksTheFileSystem() {
            // A fresh temporary directory keeps the test apart from other files, and the finally
            // block removes it recursively.
            string directory = System.IO.Directory.CreateTempSubdirectory().FullName;
            try {
                Path dir = directory;
                Path file = dir + "f.txt";
                System.IO.File.WriteAllText(file.ToString(), string.Empty);
                // Exists is true for a directory and for a file alike; the other two properties
                // tell the kinds apart.
                Assert.True(dir.Exists && dir.DirectoryExists && !dir.FileExists);
                Assert.True(file.Exists && file.FileExists && !file.DirectoryExists);
                Assert.False((dir + "none").Exists);
            }
            finally {
                System.IO.Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void ChoosesThePolicy() {
            // Current is shared by every path that has no policy, so it is saved and restored.
            IPathPolicy saved = PathPolicy.Current;
            try {
                PathPolicy.Current = new PathPolicy() {
                    IsIgnoreCase = true,
                    DirectorySeparators = new List<char>() { '\\' }
                };
                // The path keeps no policy of its own, so each later use reads Current, here with
                // '\\' as the only separator.
                Path path = "A\\B";
                Assert.Null(path.Policy);
                Assert.True(path == new Path("a\\b"));
                Assert.Equal("A", path.Parent.ToString());
            }
            finally {
                PathPolicy.Current = saved;
            }

            // Settings a caller's policy leaves unset are read from Default each time.
            PathPolicy own = new PathPolicy() {
                DirectorySeparators = new List<char>() { '/' },
                ExtentionSeparators = new List<char>() { '.' }
            };
            Path archive = new Path("d/a.tar.gz", own);
            Assert.Equal(".gz", archive.Extention.ToString());
            // IsIgnoreCase is unset in own and comes from Default, so "A" and "a" differ only
            // where Default is case-sensitive.
            Assert.NotEqual(0, Path.Compare("A", "a", own));
            bool? savedMulti = PathPolicy.Default.IsMultiExtention;
            // Changing Default alters the result for an existing path, which shows that unset
            // settings are read again on each use.
            PathPolicy.Default.IsMultiExtention = true;
            try {
                Assert.Equal(".tar.gz", archive.Extention.ToString());
            }
            finally {
                PathPolicy.Default.IsMultiExtention = savedMulti;
            }
        }
    }
}
