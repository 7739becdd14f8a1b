/*
 * Parses path text into a root part and a relation part under a pluggable IPathPolicy, then
 * compares, combines, normalizes and splits such paths as strings. The constructors run
 * GetRootParsedStrings, which strips invalid characters, applies the policy's root regex, and
 * rebuilds the relation from separator and element matches. Most other operations read the
 * relation and match it against the same separator-and-element regex, built from the policy's
 * separators. Property getters hand back new Path objects through UnsafeInitialized, which skips
 * parsing. Setters and binary operations first merge policies and throw PolicyConflictException
 * when two different non-null policy objects meet. A null policy resolves to PathPolicy.Current
 * each time it is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DotNetEx.IO {
    /// <summary>
    /// Equality, ordering and hashing all work on ToString(), which is root followed by relation.
    /// Case sensitivity comes from the policy in force, so two paths can be equal under one policy
    /// and unequal under another.
    /// </summary>
    public class Path : IComparable, IComparable<Path>, IComparable<string> {
        /// <summary>
        /// Used by the string + operators to stand in for a null Path operand; only its Policy is
        /// read there, so the shared instance is not altered.
        /// </summary>
        public static readonly Path Empty;
        /// <summary>
        /// Public and mutable; a null value defers to PathPolicy.Current at the moment of each
        /// call. Changing it later does not re-parse the stored root and relation, which were split
        /// under the policy in force at construction.
        /// </summary>
        public IPathPolicy Policy;

        /// <summary>
        /// Root and relation are concatenated with nothing between them by ToString, while Combine,
        /// the normalizers and the Name, Parent and extension properties only ever touch
        /// m_relation.
        /// </summary>
        private string m_relation;
        private string m_root;

        #region Static Methods
        /// <summary>
        /// Wrap the static method of individual implementation
        /// </summary>
        /// <param name="pathA">target A</param>
        /// <param name="pathB">target B</param>
        /// <returns>The compalision result of the two path</returns>
        public static int Compare(Path pathA, Path pathB) {
            // The same reference, including two nulls, gives 0, and a null operand sorts before a
            // non-null one. Otherwise AnyPolicy picks the shared policy and throws
            // PolicyConflictException if both paths carry different policy objects.
            if (object.ReferenceEquals(pathA, pathB)) return 0;
            else if (object.ReferenceEquals(pathA, null)) return -1;            // pathA is min.
            else if (object.ReferenceEquals(pathB, null)) return 1;             // pathB is min.
            else return Path.Compare(pathA.ToString(), pathB.ToString(), Path.AnyPolicy(pathA, pathB));
        }
        /// <summary>
        /// Wrap the static method of individual implementation
        /// </summary>
        /// <param name="pathA">One of compare path.</param>
        /// <param name="pathB">The other of compare path.</param>
        /// <returns>The compalision result of the two path</returns>
        public static int Compare(Path pathA, string pathB) {
            // Only pathA's policy decides case handling here, because a plain string carries no
            // policy.
            if (object.ReferenceEquals(pathA, pathB)) return 0;
            else if (object.ReferenceEquals(pathA, null)) return -1;            // pathA is min.
            else if (object.ReferenceEquals(pathB, null)) return 1;             // pathB is min.
            else return Path.Compare(pathA.ToString(), pathB, pathA.Policy);
        }
        /// <summary>
        /// static impliment for instance method
        /// </summary>
        /// <param name="pathA">target A</param>
        /// <param name="pathB">target B</param>
        /// <returns>The compalision result of the two path</returns>
        /// <seealso cref="CompareTo(Path)"/>
        public static int Compare(string pathA, string pathB) {
            return Compare(pathA, pathB, PathPolicy.Current);
        }

        /// <summary>
        /// static impliment for instance method
        /// </summary>
        /// <param name="pathA">target A</param>
        /// <param name="pathB">target B</param>
        /// <returns>The compalision result of the two path</returns>
        /// <seealso cref="CompareTo(Path)"/>
        public static int Compare(string pathA, string pathB, IPathPolicy policy) {
            // The policy's IsIgnoreCase wins; when it is unset, the Default policy's value is
            // used. Example: "A/b" and "a/B" compare as 0 under an ignore-case policy and nonzero
            // under Ordinal. Null strings sort before any text, as string.Compare does.
            return string.Compare(
                    pathA, pathB,
                    (policy ?? PathPolicy.Current).IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal
                );
        }

        /// <summary>
        /// static impliment for instance method
        /// </summary>
        /// <param name="pathA">path A</param>
        /// <param name="pathB">path B</param>
        /// <returns>Is the two path was Identical?</returns>
        public static bool Equals(Path pathA, Path pathB) {
            return Compare(pathA, pathB) == 0;
        }

        /// <summary>
        /// static impliment for instance method
        /// </summary>
        /// <param name="pathA">path A</param>
        /// <param name="pathB">path B</param>
        /// <returns>Is the two path was Identical?</returns>
        public static bool Equals(string pathA, string pathB) {
            return Compare(pathA, pathB, PathPolicy.Current) == 0;
        }

        /// <summary>
        /// static impliment for instance method
        /// </summary>
        /// <param name="pathA">path A</param>
        /// <param name="pathB">path B</param>
        /// <returns>Is the two path was Identical?</returns>
        public static bool Equals(string pathA, string pathB, IPathPolicy policy) {
            return Compare(pathA, pathB, policy) == 0;
        }

        /// <summary>
        /// static impliment for instance method
        /// </summary>
        /// <param name="pathA">path A</param>
        /// <param name="pathB">path B</param>
        /// <returns>Is the two path was Identical?</returns>
        public static bool Equals(Path pathA, string pathB) {
            return Compare(pathA, pathB) == 0;
        }
        #endregion

        #region Override for class Object
        /// <summary>
        /// Any object is compared by its ToString() text under this path's policy, so a Path can
        /// equal a plain string with the same text.
        /// </summary>
        public override bool Equals(object obj) {
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// Goes through CompareTo(Path), so it can throw PolicyConflictException when both paths
        /// hold different policy objects.
        /// </summary>
        public bool Equals(Path other) {
            return CompareTo(other) == 0;
        }

        public bool Equals(string other) {
            return CompareTo(other) == 0;
        }

        public override int GetHashCode() {
            string path = ToString();
            if (string.IsNullOrWhiteSpace(path)) string.Empty.GetHashCode();
            // The hash is taken on invariant upper-cased text under ignore-case policies, so paths
            // that compare equal without case also hash alike, whatever the current culture.
            if ((Policy ?? PathPolicy.Current).IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value)
                return path.ToUpperInvariant().GetHashCode();
            else
                return path.GetHashCode();
        }

        public override string ToString() {
            return (m_root ?? string.Empty)
                + (m_relation ?? string.Empty)
                ;
        }
        #endregion

        #region Override for interface IComparable
        /// <summary>
        /// The other side is reduced to its ToString() text, and only this path's policy is
        /// consulted, so no policy conflict can arise here.
        /// </summary>
        public int CompareTo(object obj) {
            string otherStr = null;
            if (!object.ReferenceEquals(obj, null))
                otherStr = obj.ToString();

            return Compare(this.ToString(), otherStr, this.Policy);
        }
        #endregion

        #region Override for interface IComparable<Path>
        /// <summary>
        /// Unlike the object overload, AnyPolicy is used, so a conflicting policy on other makes
        /// this throw instead of returning a result.
        /// </summary>
        public int CompareTo(Path other) {
            string otherStr = null;
            if (!object.ReferenceEquals(other, null))
                otherStr = other.ToString();

            return Compare(this.ToString(), otherStr, this.AnyPolicy(other));
        }
        #endregion

        #region Override for interface IComparable<String>
        public int CompareTo(string other) {
            return Path.Compare(this.ToString(), other, this.Policy);
        }
        #endregion

        #region Constructor
        static Path() {
            // Empty is shared by every caller, so UnsafeInitialized and RelationTo hand out new
            // empty paths instead. Code that changes a returned path never changes this instance.
            Empty = new Path();
        }

        /// <summary>
        /// Root and relation start as empty strings, so later Replace and Substring calls on them
        /// have a value to work on.
        /// </summary>
        public Path() : base() {
            Policy = null;
            m_root = string.Empty;
            m_relation = string.Empty;
        }

        /// <summary>
        /// With the given policy and empty root and relation.
        /// </summary>
        /// <param name="policy">The path policy to use.</param>
        public Path(IPathPolicy policy) : this() {
            Policy = policy;
            m_root = string.Empty;
            m_relation = string.Empty;
        }

        /// <summary>
        /// With policy from Current Policy.
        /// </summary>
        /// <param name="src">The path string to parse.</param>
        public Path(string src) : this(src, null) { }

        /// <summary>
        /// The given policy, or Current when it is null, steers the parsing. The Policy field keeps
        /// the null so that later operations still resolve Current when they run.
        /// </summary>
        public Path(string src, IPathPolicy policy) : this() {
            Policy = policy;
            m_root = string.Empty;
            m_relation = string.Empty;
            // Fills both fields from src. When the policy has no root pattern, only the relation
            // is written and the root stays empty from the lines above.
            GetRootParsedStrings(ref m_root, ref m_relation, src, policy);
        }

        /// <summary>
        /// From existing instance, copy root, relation and policy to new instance.
        /// </summary>
        /// <param name="src">The instance to copy.</param>
        public Path(Path src) : this() {
            // A null source yields an empty path with no policy instead of throwing.
            if (src != null) {
                m_root = src.m_root;
                m_relation = src.m_relation;
                this.Policy = src.Policy;
            }
        }

        /// <summary>
        /// The given policy replaces the source's policy, and the root and relation are copied as
        /// stored, without being parsed again under the new policy.
        /// </summary>
        public Path(Path src, IPathPolicy policy) : this(policy) {
            if (src != null) {
                m_root = src.m_root;
                m_relation = src.m_relation;
            }
        }


        #endregion

        #region Operator Overloading
        /// <summary>
        /// Each conversion parses the string with a null policy, so the resulting path follows
        /// PathPolicy.Current.
        /// </summary>
        public static implicit operator Path(string src) { return new Path(src); }

        public static bool operator ==(Path pathA, Path pathB) {
            return Path.Equals(pathA, pathB);
        }

        public static bool operator !=(Path pathA, Path pathB) {
            return !Path.Equals(pathA, pathB);
        }

        /// <summary>
        /// Only pathB's relation is appended; pathB's root is dropped. When pathB is null or its
        /// relation is blank, pathA itself is returned, not a copy.
        /// </summary>
        public static Path operator +(Path pathA, Path pathB) {
            if (object.ReferenceEquals(pathB, null) || !pathB.HasRelation) return pathA;

            // The copy keeps pathA unchanged. A null pathA becomes an empty path here, and Combine
            // then adopts pathB's policy through MergePolicy.
            Path result = new Path(pathA);
            result.Combine(pathB);
            return result;
        }

        /// <summary>
        /// The string is parsed under pathA's policy, so the two operands cannot conflict.
        /// </summary>
        public static Path operator +(Path pathA, string pathB) {
            if (pathA == null) pathA = Empty;

            return pathA + new Path(pathB, pathA.Policy);
        }

        /// <summary>
        /// The string is parsed under pathB's policy, and the result keeps that policy through the
        /// copy made in the Path + Path operator.
        /// </summary>
        public static Path operator +(string pathA, Path pathB) {
            if (pathB == null) pathB = Empty;

            return new Path(pathA, pathB.Policy) + pathB;
        }
        #endregion

        #region Property Accessors
        /// <summary>
        /// Produces a text path for the running system with a trailing separator. A copy is
        /// normalized so that "." elements drop out and ".." removes the element before it. The
        /// copy's relation separators are first unified to the policy's first separator, then
        /// mapped to System.IO.Path.DirectorySeparatorChar; the root text is left as it is. Example
        /// with separators '/', names "." and "..": relation "a/./b/../c" becomes "a/c", then
        /// "a\c\" where the system separator is '\'.
        /// </summary>
        public string AsAbsoluteSystemDirectoryPath {
            get {
                Path path = new Path(this);
                path.RelativeNormalize(Path.TargetOption.Relation);
                IPathPolicy policy = path.Policy ?? PathPolicy.Current;
                // Separators that already equal the system separator are skipped, since replacing
                // them would change nothing.
                if (policy.DirectorySeparators != null) {
                    for (int i = 0; i < policy.DirectorySeparators.Count; i++) {
                        if (policy.DirectorySeparators[i] == System.IO.Path.DirectorySeparatorChar) continue;
                        path.m_relation = path.m_relation.Replace(policy.DirectorySeparators[i], System.IO.Path.DirectorySeparatorChar);
                    }
                }

                // The trailing separator is added only when the relation is non-blank, so a
                // root-only path is returned without one.
                return path.ToString()
                    + (
                        string.IsNullOrWhiteSpace(path.m_relation)
                        ? string.Empty
                        : new string(System.IO.Path.DirectorySeparatorChar, 1)
                    );
            }
        }

        /// <summary>
        /// Same pipeline as AsAbsoluteSystemDirectoryPath, but without the trailing separator.
        /// </summary>
        public string AsAbsoluteSystemFilePath {
            get {
                Path path = new Path(this);
                path.RelativeNormalize(Path.TargetOption.Relation);
                IPathPolicy policy = path.Policy ?? PathPolicy.Current;
                if (policy.DirectorySeparators != null) {
                    for (int i = 0; i < policy.DirectorySeparators.Count; i++) {
                        if (policy.DirectorySeparators[i] == System.IO.Path.DirectorySeparatorChar) continue;
                        path.m_relation = path.m_relation.Replace(policy.DirectorySeparators[i], System.IO.Path.DirectorySeparatorChar);
                    }
                }

                return path.ToString();
            }
        }

        /// <summary>
        /// Only maps the policy's separators to the system separator; "." and ".." elements are
        /// left in place. A trailing separator is added only when the relation is non-blank.
        /// </summary>
        public string AsSystemDirectoryPath {
            get {
                Path path = new Path(this);
                IPathPolicy policy = path.Policy ?? PathPolicy.Current;
                if (policy.DirectorySeparators != null) {
                    for (int i = 0; i < policy.DirectorySeparators.Count; i++) {
                        if (policy.DirectorySeparators[i] == System.IO.Path.DirectorySeparatorChar) continue;
                        path.m_relation = path.m_relation.Replace(policy.DirectorySeparators[i], System.IO.Path.DirectorySeparatorChar);
                    }
                }

                return path.ToString()
                    + (
                        string.IsNullOrWhiteSpace(path.m_relation)
                        ? string.Empty
                        : new string(System.IO.Path.DirectorySeparatorChar, 1)
                    );
            }
        }

        /// <summary>
        /// Separator mapping alone, with no normalization and no trailing separator.
        /// </summary>
        public string AsSystemFilePath {
            get {
                Path path = new Path(this);
                IPathPolicy policy = path.Policy ?? PathPolicy.Current;
                if (policy.DirectorySeparators != null) {
                    for (int i = 0; i < policy.DirectorySeparators.Count; i++) {
                        if (policy.DirectorySeparators[i] == System.IO.Path.DirectorySeparatorChar) continue;
                        path.m_relation = path.m_relation.Replace(policy.DirectorySeparators[i], System.IO.Path.DirectorySeparatorChar);
                    }
                }

                return path.ToString();
            }
        }

        /// <summary>
        /// Passes ToString() as is, with the policy's separators unchanged; the AsSystem properties
        /// give the mapped form.
        /// </summary>
        public bool DirectoryExists {
            get { return Directory.Exists(this.ToString()); }
        }

        public bool Exists {
            get { return DirectoryExists || FileExists; }
        }

        /// <summary>
        /// Whether one or several trailing extensions are taken follows the policy's
        /// IsMultiExtention, falling back to Default when it is unset.
        /// </summary>
        public Path Extention {
            get {
                return UnsafeInitialized(string.Empty, Path.GetExtentionName(m_relation, Policy), Policy); 
            }
            // The current extension is cut off the relation, and the value's extension, taken from
            // its relation under this path's policy, is appended. Under separator '.', setting
            // ".md" on "a/b.txt" gives "a/b.md". A value such as "md" has no extension, so it only
            // removes ".txt", and null does the same.
            set {
                MergePolicy(value);

                if (string.IsNullOrWhiteSpace(m_relation)) m_relation = string.Empty;
                string ext = Path.GetExtentionName(m_relation, Policy);
                m_relation = m_relation.Substring(0, m_relation.Length - ext.Length);
                if (value != null) m_relation += Path.GetExtentionName(value.m_relation, Policy);
            }
        }

        public bool FileExists {
            get { return File.Exists(this.ToString()); }
        }

        /// <summary>
        /// Always asks for a single extension, whatever the policy's multi-extension setting.
        /// </summary>
        public bool HasExtention {
            get { return !string.IsNullOrWhiteSpace(Path.GetExtentionName(m_relation, Policy, false)); }
        }

        /// <summary>
        /// True only when both a parent part and a separator precede the last element. With
        /// separator '/': "a/b" is true, while "b" and "/b" are false, because "/b" has an empty
        /// parent.
        /// </summary>
        public bool HasParent {
            get {
                string parentPath = null;
                string separatorPath = null;
                string namePath = null;

                Path.GetDirectoryParsedStrings(ref parentPath, ref separatorPath, ref namePath, m_relation, Policy);
                return !string.IsNullOrWhiteSpace(parentPath)
                    && !string.IsNullOrWhiteSpace(separatorPath)
                    ;
            }
        }

        public bool HasRoot {
            get { return !string.IsNullOrWhiteSpace(m_root); }
        }

        public bool HasRelation {
            get { return !string.IsNullOrWhiteSpace(m_relation); }
        }

        public bool IsEmpty {
            get { return !HasRoot && !HasRelation; }
        }

        public bool IsRelativeOnly {
            get { return !HasRoot && HasRelation; }
        }

        public bool IsRootOnly {
            get { return HasRoot && !HasRelation; }
        }

        /// <summary>
        /// Forces multi-extension matching. Under separator '.', "a/b.tar.gz" yields ".tar.gz",
        /// while SingleExtention yields ".gz".
        /// </summary>
        public Path MultiExtention {
            get {
                return UnsafeInitialized(string.Empty, Path.GetExtentionName(m_relation, Policy, true), Policy); 
            }
            set {
                MergePolicy(value);

                if (string.IsNullOrWhiteSpace(m_relation)) m_relation = string.Empty;
                string ext = Path.GetExtentionName(m_relation, Policy, true);
                m_relation = m_relation.Substring(0, m_relation.Length - ext.Length);
                if (value != null) m_relation += Path.GetExtentionName(value.m_relation, Policy, true);
            }
        }

        /// <summary>
        /// The text after the last separator. A relation that ends with a separator gives an empty
        /// name.
        /// </summary>
        public Path Name {
            get {
                return UnsafeInitialized(string.Empty, Path.GetLastElementName(m_relation, Policy), Policy);
            }
            // Everything up to and including the last separator is kept, and only the last element
            // of the value's relation replaces the current last element. Example: "x/y" with value
            // "p/q" gives "x/q".
            set {
                MergePolicy(value);

                if (string.IsNullOrWhiteSpace(m_relation)) m_relation = string.Empty;
                // Computed before the relation is cut, so the Substring below removes exactly the
                // old last element.
                string name = Path.GetLastElementName(m_relation, Policy);
                m_relation = m_relation.Substring(0, m_relation.Length - name.Length);
                if (value != null) m_relation += Path.GetLastElementName(value.m_relation, Policy);
            }
        }

        /// <summary>
        /// With no separator, GetDirectoryParsedStrings reports the whole path as the parent, so
        /// the parent is forced to empty here. Example: "a/b/c" gives "a/b", and "c" gives an empty
        /// path.
        /// </summary>
        public Path Parent {
            get {
                string parentPath = null;
                string separatorPath = null;
                string namePath = null;

                Path.GetDirectoryParsedStrings(ref parentPath, ref separatorPath, ref namePath, m_relation, Policy);
                if (string.IsNullOrWhiteSpace(separatorPath)) parentPath = string.Empty;
                return UnsafeInitialized(string.Empty, parentPath, Policy);
            }
            // The value's whole relation replaces everything before this path's last element. The
            // value's root is ignored, and this path's root is kept. Example: "x/y" with value
            // "p/q" gives "p/q/y".
            set {
                MergePolicy(value);

                string parentPath = null;
                string separatorPath = null;
                string namePath = null;

                Path.GetDirectoryParsedStrings(ref parentPath, ref separatorPath, ref namePath, m_relation, Policy);

                string relation = null;

                if (value != null) relation = value.m_relation;
                // A path with no separator, such as "y", has nothing to reuse, so the policy's
                // first separator joins the new parent. "y" with value "p" gives "p/y".
                if (string.IsNullOrWhiteSpace(separatorPath)) {
                    IPathPolicy policy = Policy ?? PathPolicy.Current;
                    if (policy.DirectorySeparators != null && 0 < policy.DirectorySeparators.Count) {
                        separatorPath = new string(policy.DirectorySeparators[0], 1);
                    }
                }

                // The value's whole relation becomes the parent, and this path's own last element
                // is kept after it.
                if (string.IsNullOrWhiteSpace(relation)) m_relation = namePath;
                else m_relation = relation + separatorPath + namePath;
            }
        }

        /// <summary>
        /// Returns only the relation with this path's policy; the root is left out.
        /// </summary>
        public Path Relation {
            get {
                return UnsafeInitialized(string.Empty, m_relation, Policy);
            }
            // Replaces only the relation; this path's root is kept and the value's root is
            // ignored. A null or blank value leaves an empty relation.
            set {
                MergePolicy(value);

                m_relation = null;
                if (value != null) m_relation = value.m_relation;
                if (string.IsNullOrWhiteSpace(m_relation)) m_relation = string.Empty;
            }
        }

        /// <summary>
        /// Returns only the root; the relation is left out.
        /// </summary>
        public Path Root {
            get {
                return UnsafeInitialized(m_root, string.Empty, Policy);
            }
            // Replaces only the root from the value; the relation is unchanged, and a null or
            // blank value clears the root.
            set {
                MergePolicy(value);

                m_root = null;
                if (value != null) m_root = value.m_root;
                if (string.IsNullOrWhiteSpace(m_root)) m_root = string.Empty;
            }
        }

        /// <summary>
        /// Like Extention, but always takes only the last extension, whatever the policy says.
        /// </summary>
        public Path SingleExtention {
            get {
                return UnsafeInitialized(string.Empty, Path.GetExtentionName(m_relation, Policy, false), Policy);
            }
            set {
                MergePolicy(value);

                if (string.IsNullOrWhiteSpace(m_relation)) m_relation = string.Empty;
                string ext = Path.GetExtentionName(m_relation, Policy, false);
                m_relation = m_relation.Substring(0, m_relation.Length - ext.Length)
                    + (value != null ? Path.GetExtentionName(value.m_relation, Policy, false) : string.Empty);
            }
        }
        #endregion

        /// <summary>
        /// Appends another path's relation after one separator; that path's root is ignored. With
        /// separator '/': relation "a" plus "b" gives "a/b", and "a" plus "/b" also gives "a/b",
        /// because no separator is added when the appended text already starts with one.
        /// </summary>
        public void Combine(Path combinePath) {
            if (object.ReferenceEquals(combinePath, null) || !combinePath.HasRelation) return;
            MergePolicy(combinePath);
            IPathPolicy policy = Policy ?? PathPolicy.Current;
            // Leading whitespace is dropped first, so IndexOfAny below tests the real first
            // character.
            string targetPath = combinePath.m_relation.TrimStart();
            if (policy.DirectorySeparators != null && 0 < policy.DirectorySeparators.Count) {
                char[] sepChar = new char[policy.DirectorySeparators.Count];
                policy.DirectorySeparators.CopyTo(sepChar, 0);
                // IndexOfAny returns -1 when there is no separator at all, and a separator further
                // in also gives a nonzero index. Both cases get the first policy separator
                // prefixed.
                if (targetPath.IndexOfAny(sepChar) != 0)
                    targetPath = new string(sepChar[0], 1) + targetPath;
            }

            // This path's relation is not checked, so an empty relation ends up starting with the
            // separator, as in "/b".
            m_relation += targetPath;
        }

        /// <summary>
        /// The string is parsed under this path's policy, so MergePolicy inside Combine cannot
        /// conflict.
        /// </summary>
        public void Combine(string combinePath) {
            Combine(new Path(combinePath, Policy));
        }

        /// <summary>
        /// Returns the longest run of leading elements shared by both relations, keeping this
        /// path's root and separators. When the roots differ under the case rule, both the root and
        /// the relation of the result are empty. Example with '/': "r:a/b/c" and "r:a/b/d" give
        /// "r:a/b", with "r:" as root.
        /// </summary>
        public Path Intersect(Path path) {
            Path result = new Path(this);
            result.MergePolicy(path);
            IPathPolicy policy = result.Policy ?? PathPolicy.Current;

            StringComparison comparison = StringComparison.Ordinal;
            RegexOptions regexOpt = RegexOptions.None;
            if (policy.IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value) {
                comparison = StringComparison.OrdinalIgnoreCase;
                regexOpt = RegexOptions.IgnoreCase;
            }

            string resRoot = string.Empty;
            string resRelation = string.Empty;

            string baseRoot = m_root;
            string baseRelation = m_relation;
            string targetRoot = string.Empty;
            string targetRelation = string.Empty;

            if (path != null)
            {
                targetRoot = path.m_root;
                targetRelation = path.m_relation;
            }

            // Roots are compared whole, with no separator or whitespace cleanup, so an exact
            // textual match under the case rule is needed.
            if (string.Equals(baseRoot, targetRoot, comparison))
            {
                resRoot = baseRoot;

                if (policy.DirectorySeparators != null && 0 < policy.DirectorySeparators.Count)
                {
                    List<string> resultElm = new List<string>();
                    string descriptor = string.Empty;
                    // Each separator is prefixed with a backslash so that characters such as '\'
                    // or ']' are read literally inside the character class.
                    foreach (char arg in policy.DirectorySeparators)
                        descriptor = descriptor + "\\" + arg;

                    // Each match is one run of separators and whitespace, followed by an element
                    // that holds no separators. "a/ b" splits into ("", "a") and ("/ ", "b").
                    // Separators at the end, with nothing after them, produce no match.
                    string pattern = string.Format(@"(?<sep>[{0}\s]*)(?<element>[^{0}]+)", descriptor);
                    Regex matcher = new Regex(pattern, regexOpt);

                    MatchCollection baseMatch = matcher.Matches(baseRelation);
                    MatchCollection targetMatch = matcher.Matches(targetRelation);

                    // Stops at the shorter relation, so nothing beyond the common length is
                    // compared.
                    int count = Math.Min(baseMatch.Count, targetMatch.Count);
                    for (int i = 0; i < count; i++)
                    {
                        string baseSep = baseMatch[i].Groups["sep"].Value.Trim();
                        string targetSep = targetMatch[i].Groups["sep"].Value.Trim();
                        // Separators are compared by presence only, after cutting runs to one
                        // character. "/" against "\", both policy separators, still counts as a
                        // match, and the base's character is kept.
                        if (1 < baseSep.Length) baseSep = baseSep.Substring(0, 1);
                        if (1 < targetSep.Length) targetSep = targetSep.Substring(0, 1);
                        // A leading separator on one side and none on the other ends the shared
                        // prefix, so "/a" and "a" share nothing.
                        if (baseSep.Length != targetSep.Length) break;

                        string baseElement = baseMatch[i].Groups["element"].Value.Trim();
                        string targetElement = targetMatch[i].Groups["element"].Value.Trim();

                        if (string.IsNullOrWhiteSpace(baseElement) || !string.Equals(baseElement, targetElement, comparison)) break;

                        resultElm.Add(baseSep + baseElement);
                    }

                    resRelation = string.Join(string.Empty, resultElm);
                }
                else
                {
                    // With no directory separators there are no elements to split into, so the
                    // whole relations go to String.Extention.Intersect with the same case rule.
                    resRelation = DotNetEx.String.Extention.Intersect(baseRelation, targetRelation, comparison);
                }
            }

            result.m_root = resRoot;
            result.m_relation = resRelation;
            return result;
        }

        /// <summary>
        /// The string is parsed without a policy, so this path's own policy wins in MergePolicy.
        /// </summary>
        public Path Intersect(string path)
        {
            return Intersect(new Path(path));
        }

        /// <summary>
        /// Whitespace-only text counts as empty, matching the HasRoot and HasRelation tests.
        /// </summary>
        public static bool IsNullOrEmpty(Path src) {
            if (object.ReferenceEquals(src, null)) return true;
            return string.IsNullOrWhiteSpace(src.ToString());
        }

        /// <summary>
        /// Index -1 falls back to the policy's first separator.
        /// </summary>
        public Path RelationTo(Path target) {
            return RelationTo(target, -1);
        }

        /// <summary>
        /// Builds the relative route from this path's relation to the target's relation; the roots
        /// of both are ignored and the result has no root. Both relations are first normalized, so
        /// "." elements vanish and ".." elements are resolved. Example with '/' and "..": base
        /// "a/b/c" and target "a/d" share one element, so upCount is 2, and "d" is appended after
        /// the parent-name part.
        /// </summary>
        public Path RelationTo(Path target, int directorySeparatorIndex) {
            Path result = new Path(Policy);
            result.MergePolicy(target);
            IPathPolicy policy = result.Policy ?? PathPolicy.Current;
            // A relative path cannot be written without a parent-directory name and at least one
            // separator, so a new empty path is returned instead.
            if (string.IsNullOrEmpty(policy.RelativeParentDirectoryName) || policy.DirectorySeparators == null || policy.DirectorySeparators.Count <= 0) return new Path();
            // An out-of-range index, including the default -1, falls back to separator 0.
            if (directorySeparatorIndex < 0 || policy.DirectorySeparators.Count <= directorySeparatorIndex) directorySeparatorIndex = 0;
            string newSep = new string(policy.DirectorySeparators[directorySeparatorIndex], 1);

            string targetRelation = string.Empty;
            // Each side is normalized under its own policy, without separator rewriting.
            if (target != null)targetRelation = GetNormalizedRelation(target.m_relation, target.Policy, Path.TargetOption.None, -1);

            string baseRelation = GetNormalizedRelation(m_relation, Policy, Path.TargetOption.None, -1);
            StringComparison comparison = StringComparison.Ordinal;
            RegexOptions regexOpt = RegexOptions.None;
            if (policy.IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value) {
                comparison = StringComparison.OrdinalIgnoreCase;
                regexOpt = RegexOptions.IgnoreCase;
            }

            List<string> resultElm = new List<string>();
            string descriptor = string.Empty;
            // The base regex is built from this path's policy and the target regex from the
            // target's, so each relation is split by its own separators.
            foreach (char arg in (Policy ?? PathPolicy.Current).DirectorySeparators)
                descriptor = descriptor + "\\" + arg;

            string pattern = string.Format(@"(?<sep>[{0}\s]*)(?<element>[^{0}]+)", descriptor);
            MatchCollection baseMatch = new Regex(pattern, regexOpt).Matches(baseRelation);
            descriptor = string.Empty;
            foreach (char arg in ((target != null ? target.Policy : null) ?? PathPolicy.Current).DirectorySeparators)
                descriptor = descriptor + "\\" + arg;

            pattern = string.Format(@"(?<sep>[{0}\s]*)(?<element>[^{0}]+)", descriptor);
            MatchCollection targetMatch = new Regex(pattern, regexOpt).Matches(targetRelation);

            // count ends as the number of leading elements both relations share under the case
            // rule.
            int count = 0;
            int countMax = Math.Min(baseMatch.Count, targetMatch.Count);
            int i;
            for (i = 0; i < countMax; i++) {
                string baseSep = baseMatch[i].Groups["sep"].Value.Trim();
                string targetSep = targetMatch[i].Groups["sep"].Value.Trim();
                if (0 < baseSep.Length) baseSep = newSep;
                if (0 < targetSep.Length) targetSep = newSep;

                string baseElement = baseMatch[i].Groups["element"].Value.Trim();
                string targetElement = targetMatch[i].Groups["element"].Value.Trim();
                if (string.IsNullOrWhiteSpace(baseElement) || !string.Equals(baseElement, targetElement, comparison)) break;
                count++;
            }

            // Every base element past the shared prefix needs one step up. The first parent name
            // is written alone and Repeat is asked for upCount - 1 more, each with a separator in
            // front.
            int upCount = baseMatch.Count - count;
            if (0 < upCount) {
                string repeat = DotNetEx.String.Extention.Repeat(newSep + policy.RelativeParentDirectoryName, upCount - 1);
                resultElm.Add(policy.RelativeParentDirectoryName + repeat);
            }

            // Target elements past the shared prefix follow. Only the first entry of the result
            // goes in without a separator.
            for (i = count; i < targetMatch.Count; i++) {
                string targetElement = targetMatch[i].Groups["element"].Value.Trim();
                if (!string.IsNullOrWhiteSpace(targetElement))
                    resultElm.Add((0 < resultElm.Count ? newSep : string.Empty) + targetElement);
            }

            result.m_relation = string.Join(string.Empty, resultElm);
            if (string.IsNullOrWhiteSpace(result.m_relation)) result.m_relation = string.Empty;
            return result;
        }

        public Path RelationTo(string target) {
            return RelationTo(new Path(target), -1);
        }

        public Path RelationTo(string target, int directorySeparatorIndex) {
            return RelationTo(new Path(target), directorySeparatorIndex);
        }

        /// <summary>
        /// Resolves "." and ".." and collapses separator runs to their first character, without
        /// choosing a single separator.
        /// </summary>
        public void RelativeNormalize() {
            RelativeNormalize(Path.TargetOption.None, -1);
        }

        /// <summary>
        /// Rewrites separators to the policy's first one in the parts named by the flags.
        /// </summary>
        public void RelativeNormalize(Path.TargetOption separatorNormalizeTarget) {
            RelativeNormalize(separatorNormalizeTarget, 0);
        }

        /// <summary>
        /// The relation goes through GetNormalizedRelation, which rewrites separators there when
        /// the Relation flag is set. The root is never normalized for "." or ".."; only its
        /// separators change, and only with the Root flag.
        /// </summary>
        public void RelativeNormalize(Path.TargetOption separatorNormalizeTarget, int separatorNormalizeIndex) {
            m_relation = GetNormalizedRelation(m_relation, Policy, separatorNormalizeTarget, separatorNormalizeIndex);
            if ((separatorNormalizeTarget & Path.TargetOption.Root) == Path.TargetOption.Root)
                SeparatorNormalize(Path.TargetOption.Root, separatorNormalizeIndex);
        }

        /// <summary>
        /// Rewrites relation separators to the policy's first separator; the root is untouched.
        /// </summary>
        public void SeparatorNormalize() {
            SeparatorNormalize(Path.TargetOption.Relation, 0);
        }

        public void SeparatorNormalize(Path.TargetOption opt) {
            SeparatorNormalize(opt, 0);
        }

        /// <summary>
        /// A character that is not one of the policy's separators leaves the path unchanged instead
        /// of falling back to index 0.
        /// </summary>
        public void SeparatorNormalize(Path.TargetOption opt, char separatorCode) {
            IPathPolicy policy = Policy ?? PathPolicy.Current;
            if (opt == Path.TargetOption.None || policy.DirectorySeparators == null) return;
            int separatorIndex = policy.DirectorySeparators.IndexOf(separatorCode);
            if (0 <= separatorIndex) SeparatorNormalize(opt, separatorIndex);
        }

        /// <summary>
        /// Replaces every other policy separator with the chosen one in the parts named by the
        /// flags. With separators '/' and '\' and index 0, "a\b" becomes "a/b". An out-of-range
        /// index falls back to 0.
        /// </summary>
        public void SeparatorNormalize(Path.TargetOption opt, int separatorIndex) {
            IPathPolicy policy = Policy ?? PathPolicy.Current;
            if (opt == Path.TargetOption.None
                || policy.DirectorySeparators == null
                || policy.DirectorySeparators.Count == 0) return;
            if (separatorIndex < 0 || policy.DirectorySeparators.Count <= separatorIndex) separatorIndex = 0;

            char corcedChar = policy.DirectorySeparators[separatorIndex];
            // The chosen separator is skipped, as replacing it with itself would change nothing.
            for (int i = 0; i < policy.DirectorySeparators.Count; i++) {
                if (policy.DirectorySeparators[i] == corcedChar) continue;

                if ((opt & Path.TargetOption.Root) == Path.TargetOption.Root)
                    m_root = m_root.Replace(policy.DirectorySeparators[i], corcedChar);

                if ((opt & Path.TargetOption.Relation) == Path.TargetOption.Relation)
                    m_relation = m_relation.Replace(policy.DirectorySeparators[i], corcedChar);
            }
        }

        protected IPathPolicy AnyPolicy(Path merge) {
            return AnyPolicy(this, merge);
        }

        /// <summary>
        /// Policies are compared by reference, so two distinct objects with the same settings still
        /// conflict. Null paths and null policies are skipped, and Current is used when neither
        /// side has a policy.
        /// </summary>
        protected static IPathPolicy AnyPolicy(Path pathA, Path pathB) {
            IPathPolicy policy = null;
            if (pathA != null) policy = pathA.Policy;
            if (pathB != null) {
                if (policy == null) policy = pathB.Policy;
                else if (pathB.Policy != null && !object.ReferenceEquals(policy, pathB.Policy)) {
                    throw new PolicyConflictException(pathA, pathB);
                }
            }

            if (policy == null) policy = PathPolicy.Current;
            return policy;
        }

        #region Private Methods
        /// <summary>
        /// Returns the text after the last separator. "a/b" gives "b", "a/" gives "", and a path
        /// with no separator comes back whole.
        /// </summary>
        private static string GetLastElementName(string path, IPathPolicy policy) {
            if (policy == null) policy = PathPolicy.Current;
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            if (policy.DirectorySeparators == null || policy.DirectorySeparators.Count <= 0) return path;

            char[] separators = new char[policy.DirectorySeparators.Count];
            policy.DirectorySeparators.CopyTo(separators, 0);
            int lastSeparator = path.LastIndexOfAny(separators);
            if (lastSeparator < 0) return path;
            return path.Substring(lastSeparator + 1);
        }

        /// <summary>
        /// Names equal to the current or parent directory names have no extension, so ".." never
        /// reports "." as one. In single mode the pattern takes the last separator and the text
        /// after it; in multi mode repeated groups are taken. Under '.', "b.tar.gz" gives ".gz" or
        /// ".tar.gz", and ".profile" is all extension.
        /// </summary>
        private static string GetExtentionName(string path, IPathPolicy policy, bool multiMatch) {
            if (policy == null) policy = PathPolicy.Current;
            if (string.IsNullOrWhiteSpace(path) || policy.ExtentionSeparators == null || policy.ExtentionSeparators.Count <= 0) return string.Empty;

            StringComparison comparison = StringComparison.Ordinal;
            RegexOptions regexOpt = RegexOptions.None;
            if (policy.IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value) {
                comparison = StringComparison.OrdinalIgnoreCase;
                regexOpt = RegexOptions.IgnoreCase;
            }

            // Both separator sets are escaped the same way as in the element pattern, so they are
            // read literally inside the character classes.
            string reservedSeparatorDescriptor = string.Empty;
            foreach (char arg in policy.ExtentionSeparators)
                reservedSeparatorDescriptor = reservedSeparatorDescriptor + "\\" + arg;
            string directoryDescriptor = string.Empty;
            if (policy.DirectorySeparators != null) {
                foreach (char arg in policy.DirectorySeparators)
                    directoryDescriptor = directoryDescriptor + "\\" + arg;
            }

            // Only the last element is examined, so a '.' in a directory name earlier in the path
            // cannot become an extension.
            string name = GetLastElementName(path, policy).Trim();

            if (policy.RelativeParentDirectoryName != null && !string.IsNullOrEmpty(policy.RelativeParentDirectoryName)) {
                if (name.Equals(policy.RelativeParentDirectoryName, comparison))
                    return string.Empty;
            }

            if (policy.RelativeCurrentDirectoryName != null && !string.IsNullOrEmpty(policy.RelativeCurrentDirectoryName)) {
                if (name.Equals(policy.RelativeCurrentDirectoryName, comparison))
                    return string.Empty;
            }

            // The element after the extension separator excludes both kinds of separator, so the
            // match cannot run across a directory boundary. The trailing $ anchors it to the end
            // of the name.
            string pattern = string.Format(@"([{0}]{2}[^{0}{1}]*){2}$", reservedSeparatorDescriptor, directoryDescriptor, multiMatch ? "+" : string.Empty);
            Regex getReserved = new Regex(pattern, regexOpt);
            return getReserved.Match(name).Value;
        }

        /// <summary>
        /// Chooses single or multi extension from the policy, or from Default when the policy
        /// leaves it unset.
        /// </summary>
        private static string GetExtentionName(string path, IPathPolicy policy) {
            if (policy == null) policy = PathPolicy.Current;
            return Path.GetExtentionName(path, policy, policy.IsMultiExtention ?? PathPolicy.Default.IsMultiExtention.Value);
        }

        /// <summary>
        /// with Parent, Separator, Name
        /// </summary>
        private static void GetDirectoryParsedStrings(ref string parent, ref string sep, ref string name, string path, IPathPolicy policy) {
            // Splits a path into the text before the last separator run, that run, and the last
            // element. Example with '/': "a//b" gives ("a", "//", "b").
            if (string.IsNullOrWhiteSpace(path)) {
                name = parent = sep = string.Empty;
                return;
            }

            if (policy == null) policy = PathPolicy.Current;
            if (policy.DirectorySeparators == null || policy.DirectorySeparators.Count <= 0) {
                sep = string.Empty;
            }
            else {
                RegexOptions regexOpt = RegexOptions.None;
                if (policy.IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value) {
                    regexOpt = RegexOptions.IgnoreCase;
                }

                string directoryDescriptor = string.Empty;
                foreach (char arg in policy.DirectorySeparators)
                    directoryDescriptor = directoryDescriptor + "\\" + arg;
                // The lazy parent group grows only until a separator run and a separator-free tail
                // can reach the end, so the split falls on the last separator run.
                string pattern = string.Format(@"(?<parent>.*?)(?<sep>[{0}]*)(?<name>[^{0}]*)$", directoryDescriptor);
                Regex matcher = new Regex(pattern, regexOpt);

                Match match = matcher.Match(path);
                parent = match.Groups["parent"].Value;
                sep = match.Groups["sep"].Value;
                name = match.Groups["name"].Value;
            }

            // With no separator, both parent and name are set to the whole path. Callers check sep
            // to tell this case apart.
            if (string.IsNullOrWhiteSpace(sep)) {
                name = parent = path;
            }
        }

        /// <summary>
        /// Drops "." elements, pops the previous element for "..", and collapses separator runs. A
        /// ".." with nothing before it is dropped, so "../a" gives "a". The result never starts
        /// with a separator, because the first kept element is written without one.
        /// </summary>
        private static string GetNormalizedRelation(string src, IPathPolicy policy, Path.TargetOption separatorNormalizeTarget, int separatorNormalizeIndex) {
            if (policy == null) policy = PathPolicy.Current;
            // With no separators, or with neither relative name configured, the source comes back
            // untouched, without even collapsing separators.
            if (policy.DirectorySeparators == null || policy.DirectorySeparators.Count <= 0) return src;
            // An out-of-range index turns off separator rewriting instead of throwing, and runs
            // are then just cut to their first character.
            if (separatorNormalizeIndex < 0 || policy.DirectorySeparators.Count <= separatorNormalizeIndex)
                separatorNormalizeTarget = Path.TargetOption.None;

            string newSep = null;
            if ((separatorNormalizeTarget & Path.TargetOption.Relation) == Path.TargetOption.Relation)
                newSep = new string(policy.DirectorySeparators[separatorNormalizeIndex], 1); // Replacer

            string currentRelative = string.IsNullOrWhiteSpace(policy.RelativeCurrentDirectoryName) ? null : policy.RelativeCurrentDirectoryName;
            string parentRelative = string.IsNullOrWhiteSpace(policy.RelativeParentDirectoryName) ? null : policy.RelativeParentDirectoryName;
            if (currentRelative == null && parentRelative == null) return src;

            StringComparison comparison = StringComparison.Ordinal;
            RegexOptions regexOpt = RegexOptions.None;
            if (policy.IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value) {
                comparison = StringComparison.OrdinalIgnoreCase;
                regexOpt = RegexOptions.IgnoreCase;
            }

            string descriptor = string.Empty;
            foreach (char arg in policy.DirectorySeparators)
                descriptor = descriptor + "\\" + arg;
            string pattern = string.Format(@"(?<sep>[{0}\s]*)(?<element>[^{0}]+)", descriptor);
            List<string> resultElm = new List<string>();
            Regex matcher = new Regex(pattern, regexOpt);

            // Example with '/', "." and "..": "a/./b/../c" keeps "a", skips ".", adds "/b", pops
            // it for "..", adds "/c", giving "a/c".
            foreach (Match match in matcher.Matches(src)) {
                string sep = match.Groups["sep"].Value.Trim();
                string element = match.Groups["element"].Value.Trim();

                if (string.IsNullOrWhiteSpace(element)) continue;

                // Elements are trimmed before this test, so " . " also counts as the
                // current-directory name.
                if (string.Equals(currentRelative, element, comparison)) continue;

                if (string.Equals(parentRelative, element, comparison)) {
                    // Pops last
                    if (0 < resultElm.Count) resultElm.RemoveAt(resultElm.Count - 1);
                }
                else {
                    // Separator runs collapse to one character, and every separator becomes the
                    // requested one when one is given. Example: "a//b" becomes "a/b".
                    if (1 < sep.Length || newSep != null) {
                        if (newSep != null) {
                            sep = newSep;
                        }
                        else sep = sep.Substring(0, 1);
                    }

                    // The first kept element goes in without a separator, so "/a" normalizes to
                    // "a".
                    resultElm.Add((resultElm.Count <= 0 ? string.Empty : sep) + element);
                }
            }

            string result = string.Join(string.Empty, resultElm);
            if (string.IsNullOrWhiteSpace(result)) result = string.Empty;
            return result;
        }

        /// <summary>
        /// Writes the root and relation parsed from src. Invalid characters are removed first, then
        /// the policy's regex splits root from relation by its named groups. Each relation element
        /// is then trimmed and cleaned. Without a full root pattern configuration, the whole
        /// trimmed text becomes the relation and the root is not written.
        /// </summary>
        private static void GetRootParsedStrings(ref string root, ref string path, string src, IPathPolicy policy) {
            if (policy == null) policy = PathPolicy.Current;
            RegexOptions regexOpt = RegexOptions.None;
            StringComparison comparison = StringComparison.Ordinal;

            if (policy.IsIgnoreCase ?? PathPolicy.Default.IsIgnoreCase.Value) {
                comparison = StringComparison.OrdinalIgnoreCase;
                regexOpt = RegexOptions.IgnoreCase;
            }

            // Each invalid character is removed from the text, not replaced, so the remaining
            // characters close up.
            if (string.IsNullOrWhiteSpace(src)) src = string.Empty;
            else {
                if (policy.InvalidChars != null) {
                    foreach (char invalidChar in policy.InvalidChars)
                        src = src.Replace(new string(invalidChar, 1), string.Empty);
                }
            }
            string pathStr = null;
            string rootStr = null;
            // All three settings are needed: the pattern and both group names.
            if (!string.IsNullOrWhiteSpace(policy.RootParsePattern) && !string.IsNullOrWhiteSpace(policy.RootParsePatternRootGroupName)
                && !string.IsNullOrWhiteSpace(policy.RootParsePatternPathGroupName)) {
                try {
                    // Any exception while building or matching the pattern is rethrown as
                    // RootParseException, carrying the pattern settings. If the pattern does not
                    // match, both groups are empty, so root and relation come out empty.
                    Regex rootParser = new Regex(policy.RootParsePattern, regexOpt);
                    Match result = rootParser.Match(src);
                    rootStr = result.Groups[policy.RootParsePatternRootGroupName].Value.Trim(); // root part of path
                    pathStr = result.Groups[policy.RootParsePatternPathGroupName].Value;    // relative part of path
                } catch (Exception ex) {
                    throw new RootParseException(policy, src, ex);
                }
            }
            else {
                path = src.Trim();
                return;
            }

            path = pathStr;    // write out relative path member
            root = string.IsNullOrWhiteSpace(rootStr) ? string.Empty : rootStr; // write out root path member.
            // String.Split with no arguments splits on whitespace, so joining the pieces removes
            // every whitespace character from the root.
            if (policy.IsRemoveWhitespaceFromRoot ?? PathPolicy.Default.IsRemoveWhitespaceFromRoot.Value)
                root = string.Join(string.Empty, root.Split());

            // RemoveTrailReserved
            char[] remFilter = null;
            List<string> remFilterDir = null;
            // When enabled, trailing extension separators are stripped from each element. With
            // '.', "name." becomes "name".
            bool isRemoveTrail = (policy.IsRemoveTrailExtentionSeparator ?? PathPolicy.Default.IsRemoveTrailExtentionSeparator.Value)
                && policy.ExtentionSeparators != null && 0 < policy.ExtentionSeparators.Count;
            if (isRemoveTrail) {
                remFilter = new char[policy.ExtentionSeparators.Count];
                policy.ExtentionSeparators.CopyTo(remFilter, 0);

                remFilterDir = new List<string>(2);
                if (policy.RelativeParentDirectoryName != null && !string.IsNullOrEmpty(policy.RelativeParentDirectoryName)) {
                    remFilterDir.Add(policy.RelativeParentDirectoryName);
                }

                if (policy.RelativeCurrentDirectoryName != null && !string.IsNullOrEmpty(policy.RelativeCurrentDirectoryName)) {
                    remFilterDir.Add(policy.RelativeCurrentDirectoryName);
                }

                // The longer relative name is tried first. Otherwise ".." would match "." first,
                // its trailing "." would be stripped, and it would become "." instead of staying
                // "..".
                if (1 < remFilterDir.Count && remFilterDir[0].Length < remFilterDir[1].Length) remFilterDir.Reverse();
            }

            // A relation that is null or empty becomes empty. Without directory separators it is
            // only trimmed.
            if (string.IsNullOrEmpty(path)) path = string.Empty;
            else if (policy.DirectorySeparators == null || policy.DirectorySeparators.Count <= 0) path = path.Trim();
            else {
                List<string> elements = new List<string>();
                string descriptor = string.Empty;
                foreach (char arg in policy.DirectorySeparators)
                    descriptor = descriptor + "\\" + arg;
                string pattern = string.Format(@"(?<sep>[{0}\s]*)(?<element>[^{0}]+)", descriptor);
                Regex matcher = new Regex(pattern, regexOpt);
                // Unlike GetNormalizedRelation, a leading separator on the first element is kept,
                // so "/a//b" becomes "/a/b".
                foreach (Match match in matcher.Matches(path)) {
                    string sep = match.Groups["sep"].Value.Trim();
                    string element = match.Groups["element"].Value.Trim();
                    if (isRemoveTrail) {
                        string relativeFilter = null;
                        // A leading relative name is held aside so that its dots are not stripped.
                        // "..." keeps "..", and its remaining "." is stripped.
                        foreach (string filter in remFilterDir) {
                            if (element.StartsWith(filter, comparison)) {
                                relativeFilter = element.Substring(0, filter.Length);
                                element = element.Substring(filter.Length);
                                break;
                            }
                        }

                        // Repeats while the last character is an extension separator, because
                        // whitespace may hide more of them. "a. ." becomes "a." after one pass and
                        // "a" after the next.
                        while (0 < element.Length && element.Length - 1 <= element.LastIndexOfAny(remFilter)) {
                            element = element.TrimEnd(remFilter).TrimEnd();
                        }

                        if (relativeFilter != null) element = relativeFilter + element;
                    }

                    if (string.IsNullOrWhiteSpace(element)) continue;

                    // Separator runs, including whitespace around them after trimming, are cut to
                    // their first character.
                    if (1 < sep.Length) sep = sep.Substring(0, 1);
                    elements.Add(sep + element);
                }

                path = string.Join(string.Empty, elements);
                if (string.IsNullOrWhiteSpace(path)) path = string.Empty;
            }
        }
        #endregion

        /// <summary>
        /// Adopts the other path's policy when this one has none. It throws when both are set to
        /// different objects, compared by reference, and leaves this path unchanged.
        /// </summary>
        protected void MergePolicy(Path merge) {
            if (object.ReferenceEquals(merge, null)) return;

            if (Policy == null) Policy = merge.Policy;
            else if (merge.Policy != null && !object.ReferenceEquals(Policy, merge.Policy)) {
                throw new PolicyConflictException(this, merge);
            }
        }

        /// <summary>
        /// Builds a path straight from already-split parts, with no invalid-character removal, root
        /// parsing or element cleanup. Blank parts become empty strings.
        /// </summary>
        private static Path UnsafeInitialized(string root, string relation, IPathPolicy policy) {
            if (string.IsNullOrWhiteSpace(root)) root = string.Empty;
            if (string.IsNullOrWhiteSpace(relation)) relation = string.Empty;
            // With nothing to hold and no policy, a new empty path is returned, never the shared
            // Empty, as callers may change what they are given.
            if (policy == null && root == string.Empty && relation == string.Empty) return new Path();

            Path result = new Path();
            result.m_relation = relation;
            result.m_root = root;
            result.Policy = policy;

            return result;
        }

        //----
        // Inner classes
        //----

        public class RootParseException : Exception {
            /// <summary>
            /// Fields copy the policy's root pattern settings at the moment of failure, so later
            /// changes to the policy do not alter them.
            /// </summary>
            public readonly string Path;
            public readonly string RootParsePattern;
            public readonly string RootParsePatternRootGroupName;
            public readonly string RootParsePatternPathGroupName;

            public RootParseException(IPathPolicy policy, string path, Exception innerEx)
                : base("Path.RootParseException", innerEx) {
                Path = path;
                RootParsePattern = policy.RootParsePattern;
                RootParsePatternRootGroupName = policy.RootParsePatternRootGroupName;
                RootParsePatternPathGroupName = policy.RootParsePatternPathGroupName;
            }
        }

        /// <summary>
        /// Raised by MergePolicy and AnyPolicy when two paths hold different non-null policy
        /// objects.
        /// </summary>
        public class PolicyConflictException : Exception {
            public readonly Path PathA;
            public readonly Path PathB;
            public readonly IPathPolicy PolicyA;
            public readonly IPathPolicy PolicyB;

            /// <summary>
            /// Reads PathPolicy.Current when accessed, not when the exception was thrown.
            /// </summary>
            public IPathPolicy CurrentPolicy {
                get { return PathPolicy.Current; }
            }

            public PolicyConflictException(IPathPolicy policyA, IPathPolicy policyB)
                : base("Path.PolicyConflictException") {
                PolicyA = policyA;
                PolicyB = policyB;
            }

            /// <summary>
            /// Records each path and its policy at the time of the conflict; a null path leaves its
            /// policy field null.
            /// </summary>
            public PolicyConflictException(Path pathA, Path pathB)
                : base("Path.PolicyConflictException") {
                PathA = pathA;
                if (pathA != null) PolicyA = pathA.Policy;
                PathB = pathB;
                if (pathB != null) PolicyB = pathB.Policy;
            }
        }

        /// <summary>
        /// Flags, so Relation and Root are tested separately with bitwise AND, and All selects
        /// both.
        /// </summary>
        [Flags]
        public enum TargetOption {
            None = 0,
            Relation = 1,
            Root = 2,
            All = Relation | Root
        }
    }
}
