/*
 * Reads, writes and lists UTF-8 text files under one root directory. A caller's '/'-separated path
 * is allowed only where it matches a glob taken from a files.read: or files.write: capability.
 * Resolve checks each path by its text: it must match a grant and its full path must stay under
 * root. The path the OS actually opened is then checked, through GetFinalPathNameByHandleW,
 * against the root's own resolved form, and existing reparse points on the way are refused. Every
 * refusal goes through Refuse, which latches the HostGate. Writes go to a temporary file in the
 * target directory, which then replaces the target or is moved into place.
 */
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using ObteVio.ScriptHost.Run;

namespace ObteVio.ScriptHost.Services;

/// <summary>Direct file service; gated by <c>files.read:</c>/<c>files.write:</c> capabilities.</summary>
public sealed class ToolFiles : IToolFiles
{
    private const int MaxBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Writes no byte order mark and throws on invalid bytes, so ReadText can report non-UTF-8
    /// files.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly string root;
    private readonly string rootPrefix;
    private readonly string finalRootPrefix;
    private readonly HostGate? gate;
    private readonly List<GlobPattern> reads = new List<GlobPattern>();
    private readonly List<GlobPattern> writes = new List<GlobPattern>();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle handle, StringBuilder path, uint size, uint flags);
    /// <summary>
    /// Invoked with each directory path once EnsureDirectories has verified it. When it is null,
    /// nothing is called.
    /// </summary>
    internal Action<string>? SegmentVerified { get; set; }

    public ToolFiles(string rootDirectory, IReadOnlyList<string> capabilities, HostGate? gate = null)
    {
        this.gate = gate;
        if (rootDirectory is null) throw new ArgumentNullException(nameof(rootDirectory));
        if (capabilities is null) throw new ArgumentNullException(nameof(capabilities));
        root = Path.GetFullPath(rootDirectory);
        // Ends in exactly one separator, so a sibling such as <root>X does not pass the StartsWith
        // test in Resolve.
        rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Opens the root directory itself (access 0; backup semantics lets a directory be opened)
        // to record its OS-resolved path. Final paths of opened files are compared against this
        // form, not against root. An invalid handle surfaces as OpenError through FinalPath.
        using (SafeFileHandle hRoot = CreateFileW(root, 0,
            1 /*FILE_SHARE_READ*/ | 2 /*FILE_SHARE_WRITE*/ | 4 /*FILE_SHARE_DELETE*/,
            IntPtr.Zero, 3 /*OPEN_EXISTING*/, 33554432 /*FILE_FLAG_BACKUP_SEMANTICS*/, IntPtr.Zero))
            finalRootPrefix = FinalPath(hRoot).TrimEnd('\\') + "\\";
        foreach (var capability in capabilities)
        {
            List<GlobPattern> grants;
            string glob;
            // Strips the 11- or 12-character prefix. Null and unrelated capabilities are ignored,
            // while a malformed glob makes construction fail.
            if (capability is not null && capability.StartsWith("files.read:", StringComparison.Ordinal)) { grants = reads; glob = capability.Substring(11); }
            else if (capability is not null && capability.StartsWith("files.write:", StringComparison.Ordinal)) { grants = writes; glob = capability.Substring(12); }
            else continue;
            if (!GlobPattern.TryParse(glob, out var pattern))
                throw new ArgumentException("Invalid file capability glob.", nameof(capabilities));
            grants.Add(pattern);
        }
    }

    public string ReadText(string relativePath)
    {
        gate?.Enter("ToolFiles.ReadText");
        var path = Resolve(relativePath, reads);
        using (var stream = OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var bytes = new MemoryStream())
        {
            // Repeats the grant check on the opened handle, so a link resolved at open time cannot
            // reach a file outside the read grants.
            CheckFinalPath(stream.SafeFileHandle, reads);
            // The size is checked up front and again for each chunk, because the file can grow
            // while it is being read.
            if (stream.Length > MaxBytes) throw new InvalidDataException("File exceeds 16 MiB.");
            var buffer = new byte[8192];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                if (bytes.Length + count > MaxBytes) throw new InvalidDataException("File exceeds 16 MiB.");
                bytes.Write(buffer, 0, count);
            }
            try { return Utf8.GetString(bytes.ToArray()); }
            catch (DecoderFallbackException exception)
            { throw new InvalidDataException("File is not valid UTF-8.", exception); }
        }
    }

    public void WriteText(string relativePath, string text)
    {
        gate?.Enter("ToolFiles.WriteText");
        var path = Resolve(relativePath, writes);
        // Resolve runs before this null check, so an ungranted path is refused, and the gate
        // latched, even when text is null.
        if (text is null) throw new ArgumentNullException(nameof(text));
        // The byte count is checked before encoding, so an oversized string is never turned into a
        // byte array.
        if (Utf8.GetByteCount(text) > MaxBytes) throw new InvalidDataException("File exceeds 16 MiB.");
        var data = Utf8.GetBytes(text);
        EnsureDirectories(Path.GetDirectoryName(path)!);
        CheckReparsePoints(path);
        // The temporary file sits in the target directory, so the later Replace or Move stays
        // inside one directory.
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = OpenFile(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The temporary's resolved directory plus the target file name must match a write
                // grant. This catches a parent directory that resolves outside the granted paths.
                var finalPath = FinalPath(stream.SafeFileHandle);
                CheckFinalPath(Path.Combine(Path.GetDirectoryName(finalPath)!, Path.GetFileName(path)), writes);
                stream.Write(data, 0, data.Length);
            }
            // Ancestors are checked again after writing. An existing target is also opened so its
            // own resolved path is tested before it is overwritten.
            CheckReparsePoints(path);
            if (File.Exists(path)) using (var target = OpenFile(path, FileMode.Open, FileAccess.Write, FileShare.Read))
                CheckFinalPath(target.SafeFileHandle, writes);
            // An existing target is replaced; otherwise the temporary is moved. After either
            // succeeds the temporary is gone, so the delete in finally only matters when an
            // earlier step failed.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        catch (PathTooLongException) { throw Refuse("invalid path"); }
        catch (ArgumentException) { throw Refuse("invalid path"); }
        catch (NotSupportedException) { throw Refuse("invalid path"); }
        finally { DeleteFile(temporary); }
    }

    public IReadOnlyList<string> List(string relativeGlob)
    {
        gate?.Enter("ToolFiles.List");
        if (!GlobPattern.TryParse(relativeGlob, out var pattern)) throw Refuse("Invalid relative glob.");
        CheckReparsePoints(root);
        var results = new List<string>();
        if (reads.Count == 0) return results; // empty read capability: stat-free
        // Depth-first walk using an explicit stack. Each entry is made relative to rootPrefix and
        // given '/' separators so it can be matched against globs.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count != 0)
        {
            var directory = pending.Pop();
            try
            {
                CheckReparsePoints(directory);
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    var relative = entry.Substring(rootPrefix.Length).Replace(Path.DirectorySeparatorChar, '/');
                    try
                    {
                        var attributes = File.GetAttributes(entry);
                        // Reparse points are skipped, never followed. A directory is entered only
                        // when both the requested pattern and at least one read grant could match
                        // something beneath it, so ungranted subtrees are not enumerated.
                        if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            if (pattern.CanMatchDescendant(relative)
                                && reads.Exists(p => p.CanMatchDescendant(relative))) pending.Push(entry);
                        }
                        else if (pattern.IsMatch(relative) && Matches(reads, relative)) results.Add(relative);
                    }
                    catch (PathTooLongException) { throw Refuse("invalid path"); }
                    catch (ArgumentException) { throw Refuse("invalid path"); }
                    catch (NotSupportedException) { throw Refuse("invalid path"); }
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                }
            }
            catch (PathTooLongException) { throw Refuse("invalid path"); }
            catch (ArgumentException) { throw Refuse("invalid path"); }
            catch (NotSupportedException) { throw Refuse("invalid path"); }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        // Sorting ordinally before cutting to 1000 means an oversized result always keeps the same
        // lowest names.
        results.Sort(StringComparer.Ordinal);
        if (results.Count > 1000) results.RemoveRange(1000, results.Count - 1000);
        return results;
    }

    /// <summary>
    /// A path passes only if it parses as a glob, has no segment longer than 255 characters and
    /// matches one of the given grants. Its full path must also start with rootPrefix (compared
    /// case-insensitively), so a path whose ".." climbs above root is refused even when the glob
    /// matched. For write grants, the existing ancestors are also checked for reparse points.
    /// </summary>
    string Resolve(string relativePath, List<GlobPattern> capabilities)
    {
        if (!GlobPattern.TryParse(relativePath, out var pattern)) throw Refuse("invalid path");
        foreach (var part in relativePath.Split('/'))
            if (part.Length > 255) throw Refuse("invalid path");
        if (!Matches(capabilities, relativePath)) throw Refuse("File path is outside the declared capabilities.");
        string path;
        try { path = Path.GetFullPath(Path.Combine(root, relativePath)); }
        catch (ArgumentException) { throw Refuse("invalid path"); }
        catch (NotSupportedException) { throw Refuse("invalid path"); }
        catch (PathTooLongException) { throw Refuse("invalid path"); }
        if (!path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw Refuse("File path escapes the root.");
        try { if (ReferenceEquals(capabilities, writes)) CheckReparsePoints(path); }
        catch (PathTooLongException) { throw Refuse("invalid path"); }
        catch (ArgumentException) { throw Refuse("invalid path"); }
        catch (NotSupportedException) { throw Refuse("invalid path"); }
        return path;
    }

    /// <summary>
    /// Maps path-format exceptions to a refusal; other open errors, such as a missing file, pass
    /// through unchanged.
    /// </summary>
    FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
    {
        try { return new FileStream(path, mode, access, share); }
        catch (PathTooLongException) { throw Refuse("invalid path"); }
        catch (ArgumentException) { throw Refuse("invalid path"); }
        catch (NotSupportedException) { throw Refuse("invalid path"); }
    }

    static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Code 5 (access denied) maps to UnauthorizedAccessException. Any other code becomes an
    /// IOException whose HResult is 0x8007 plus the low 16 bits, so code 2 gives 0x80070002.
    /// </summary>
    static Exception OpenError(int code)
    {
        var message = new System.ComponentModel.Win32Exception(code).Message;
        return code == 5 ? new UnauthorizedAccessException(message) : new IOException(message, unchecked((int)0x80070000 | (code & 0xFFFF)));
    }

    void CheckFinalPath(SafeFileHandle handle, List<GlobPattern> grants) => CheckFinalPath(FinalPath(handle), grants);

    /// <summary>
    /// A final path on another volume, or outside the root, fails the prefix test. Otherwise the
    /// remainder, with backslashes turned into '/', must match one of the grants.
    /// </summary>
    void CheckFinalPath(string final, List<GlobPattern> grants)
    {
        if (!final.StartsWith(finalRootPrefix, StringComparison.OrdinalIgnoreCase)
            || !Matches(grants, final.Substring(finalRootPrefix.Length).Replace('\\', '/')))
            throw Refuse("Opened file is outside the declared capabilities.");
    }

    /// <summary>
    /// Tries a 512-character buffer first. When the call returns a length at least as large as the
    /// capacity, that length is the size needed, so the buffer grows to length+1 and the call
    /// repeats. A result of zero means failure.
    /// </summary>
    static string FinalPath(SafeFileHandle handle)
    {
        if (handle.IsInvalid) throw OpenError(Marshal.GetLastWin32Error());
        var path = new StringBuilder(512);
        uint length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, 0);
        if (length >= path.Capacity)
        {
            path.Capacity = checked((int)length + 1);
            length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, 0);
        }
        if (length == 0) throw new IOException("Cannot resolve opened path.",
            Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        return path.ToString();
    }

    static bool Matches(List<GlobPattern> patterns, string path)
    {
        foreach (var pattern in patterns) if (pattern.IsMatch(path)) return true;
        return false;
    }

    /// <summary>
    /// Latches the instance's gate, or HostGate.Current when none was given. The exception is
    /// returned rather than thrown, so callers write throw Refuse(...).
    /// </summary>
    CapabilityViolationException Refuse(string message)
    {
        (gate ?? HostGate.Current)?.Latch(message);
        return new CapabilityViolationException(message);
    }

    void EnsureDirectories(string directory)
    {
        var created = new List<string>();
        try
        {
            var current = root;
            // The relative tail is cut from directory by the length of root. This relies on
            // directory lying under root, which follows from Resolve's prefix check on the target
            // path.
            var relative = directory.Substring(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var part in relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                     StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                // Only directories this call creates are recorded, so the rollback below never
                // removes directories that already existed.
                if (!Directory.Exists(current)) { Directory.CreateDirectory(current); created.Add(current); }
                // FILE_FLAG_OPEN_REPARSE_POINT opens a link itself rather than its target. The
                // segment is refused if it has the reparse attribute or if its final path lies
                // outside the root.
                using (var hDir = CreateFileW(current, 0,
                    1 /*FILE_SHARE_READ*/ | 2 /*FILE_SHARE_WRITE*/ | 4 /*FILE_SHARE_DELETE*/,
                    IntPtr.Zero, 3 /*OPEN_EXISTING*/, 33554432 /*FILE_FLAG_BACKUP_SEMANTICS*/ | 2097152 /*FILE_FLAG_OPEN_REPARSE_POINT*/, IntPtr.Zero))
                {
                    if (hDir.IsInvalid) throw OpenError(Marshal.GetLastWin32Error());
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0
                        || !(FinalPath(hDir).TrimEnd('\\') + "\\").StartsWith(finalRootPrefix, StringComparison.OrdinalIgnoreCase))
                        throw Refuse("Reparse points are not permitted.");
                }
                SegmentVerified?.Invoke(current);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CapabilityViolationException or ArgumentException or NotSupportedException)
        {
            // Rollback runs deepest-first, because a parent cannot be deleted while it still holds
            // a child. Directories that now carry the reparse attribute are left in place. Delete
            // errors are ignored so the original exception still propagates.
            for (int index = created.Count - 1; index >= 0; index--)
            {
                try
                {
                    if ((File.GetAttributes(created[index]) & FileAttributes.ReparsePoint) == 0)
                        Directory.Delete(created[index]);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            if (exception is PathTooLongException or ArgumentException or NotSupportedException)
                throw Refuse("invalid path");
            throw;
        }
    }

    /// <summary>
    /// Walks from path up through its parents and stops at root, which is not itself checked.
    /// Components that do not exist yet are skipped, so a file about to be created passes. Any
    /// existing reparse point causes a refusal.
    /// </summary>
    void CheckReparsePoints(string path)
    {
        for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (string.Equals(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) break;
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw Refuse("Reparse points are not permitted.");
        }
    }
}
