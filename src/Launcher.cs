/*
 * Unpacks a zip stored as an embedded resource into a per-user folder named after the payload
 * hash, checks each file's size and SHA-256 against EmbeddedBuild.Files, then runs the helper
 * executable from there and returns its exit code. Two named mutexes are keyed by a hash of the
 * local application data path and by the payload hash. One serialises extraction, and the other
 * keeps a single running instance per user and build. A second launch instead tries to bring the
 * existing window forward. Extraction goes into a uniquely named staging folder, which is moved
 * into place only after a full re-check.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
internal static class Launcher {
    private const string ProductName = "蓝色星原奇波工具箱";

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [STAThread]
    private static int Main(string[] args) {
        // The --verify-only switch must be the sole argument; it runs extraction and all checks,
        // then exits 0 without starting the helper or showing any dialog.
        bool verifyOnly = args.Length == 1 && args[0] == "--verify-only";
        try {
            if (args.Length != 0 && !verifyOnly) {
                throw new InvalidOperationException("请直接双击程序启动。");
            }
            string dir = PrepareRuntime();
            if (verifyOnly) {
                return 0;
            }
            // Because the payload hash is part of the name, two different builds can run side by
            // side, while the same build allows one instance per user.
            string appMutexName = "Local\\QiboToolbox-App-" + UserKey() + "-" + EmbeddedBuild.PayloadSha256;
            using (Mutex appMutex = new Mutex(false, appMutexName)) {
                // With a zero timeout, a second launcher never waits; it focuses the existing
                // window and returns 0.
                if (!Acquire(appMutex, 0)) {
                    FocusExisting(dir);
                    return 0;
                }
                try {
                    ProcessStartInfo info = new ProcessStartInfo {
                        FileName = Path.Combine(dir, "blue-star-helper.exe"),
                        WorkingDirectory = dir,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Normal
                    };
                    using (Process app = Process.Start(info)) {
                        if (app == null) {
                            throw new IOException("未能打开工具箱，请稍后重试。");
                        }
                        // The mutex stays held while the helper runs, so the single-instance check
                        // covers the helper's whole lifetime.
                        app.WaitForExit();
                        return app.ExitCode;
                    }
                } finally {
                    appMutex.ReleaseMutex();
                }
            }
        } catch {
            // Every exception, including the argument check, ends here with exit code 1.
            if (!verifyOnly) {
                MessageBox.Show("工具箱未能启动。请确认当前用户的磁盘空间充足、下载文件完整，再重新打开。", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }

    /// <summary>
    /// An abandoned mutex, whose previous owner ended without releasing it, still gives ownership
    /// to this thread, so it counts as acquired.
    /// </summary>
    private static bool Acquire(Mutex mutex, int milliseconds) {
        try { return mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Takes the first 16 hex characters of the SHA-256 of the local application data path, so
    /// mutex names differ per user profile.
    /// </summary>
    private static string UserKey() {
        using (SHA256 sha = SHA256.Create()) {
            return Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)))).Substring(0, 16);
        }
    }

    private static string PrepareRuntime() {
        string runtimeRoot = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BlueStarQiboToolbox", "Runtime");
        CheckDirectory(runtimeRoot);
        Directory.CreateDirectory(runtimeRoot);
        // The path is checked both before and after creation, so a junction or symlink anywhere on
        // it aborts whether it existed beforehand or appeared in between.
        CheckDirectory(runtimeRoot);
        string dir = System.IO.Path.Combine(runtimeRoot, EmbeddedBuild.PayloadSha256);
        string mutexName = "Local\\QiboToolbox-Extract-" + UserKey() + "-" + EmbeddedBuild.PayloadSha256;
        using (Mutex mutex = new Mutex(false, mutexName)) {
            // Waits up to 30 seconds for another launcher that is extracting the same build.
            if (!Acquire(mutex, 30000)) {
                throw new IOException("程序正在准备，请稍后重试。");
            }
            try {
                // A folder that already matches the manifest is reused without reading the
                // resource.
                if (VerifyRuntime(dir)) {
                    return dir;
                }
                if (Directory.Exists(dir)) {
                    CheckDirectory(dir);
                    // A damaged folder is renamed aside rather than deleted; if that rename
                    // throws, extraction targets a new suffixed name, and that name is what this
                    // method returns.
                    try { Directory.Move(dir, dir + ".previous-" + Guid.NewGuid().ToString("N")); }
                    catch (IOException) { dir = dir + "-" + Guid.NewGuid().ToString("N"); }
                }
                // A random suffix keeps a half-written extraction away from the final path.
                string partial = dir + ".preparing-" + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(partial);
                CheckDirectory(partial);
                using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("qibo.payload.zip")) {
                    if (payload == null) {
                        throw new IOException("程序内容不完整。");
                    }
                    using (SHA256 sha = SHA256.Create()) {
                        // The whole archive is hashed before anything is unpacked; hashing reads
                        // the stream to its end, so Position is reset afterwards.
                        if (!string.Equals(Hex(sha.ComputeHash(payload)), EmbeddedBuild.PayloadSha256, StringComparison.Ordinal)) {
                            throw new IOException("程序内容校验失败。");
                        }
                    }
                    payload.Position = 0;
                    // leaveOpen is true, so disposing the archive leaves the resource stream to
                    // the outer using.
                    using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read, true)) {
                        // The entry count must equal the manifest count, so an archive with extra
                        // entries is rejected even if every expected file matches.
                        if (archive.Entries.Count != EmbeddedBuild.Files.Length) {
                            throw new IOException("程序内容不完整。");
                        }
                        foreach (PayloadFile expected in EmbeddedBuild.Files) {
                            ZipArchiveEntry entry = archive.GetEntry(expected.Name);
                            if (entry == null || entry.Length != expected.Bytes) {
                                throw new IOException("程序内容不完整。");
                            }
                            string target = SafeFilePath(partial, expected.Name);
                            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                            CheckDirectory(System.IO.Path.GetDirectoryName(target));
                            using (Stream input = entry.Open())
                            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                                input.CopyTo(output);
                            }
                            if (!VerifyFile(target, expected)) {
                                throw new IOException("程序文件校验失败。");
                            }
                        }
                    }
                }
                // A second full pass over the staging folder runs before it is moved into place.
                if (!VerifyRuntime(partial)) {
                    throw new IOException("程序文件校验失败。");
                }
                Directory.Move(partial, dir);
                return dir;
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }

    private static void CheckDirectory(string directory) {
        // Walks from the given directory up to its root; any existing level marked as a reparse
        // point throws.
        for (DirectoryInfo current = new DirectoryInfo(directory); current != null; current = current.Parent) {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("运行目录不可用。");
            }
        }
    }

    private static string SafeFilePath(string directory, string name) {
        // Rejects empty names, colons, backslashes and rooted paths; only '/' separators are
        // allowed, and they are converted below.
        if (string.IsNullOrEmpty(name) || name.IndexOf(':') >= 0 || name.IndexOf('\\') >= 0 || System.IO.Path.IsPathRooted(name)) {
            throw new IOException("程序路径不可用。");
        }
        string root = System.IO.Path.GetFullPath(directory);
        string prefix = root.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(prefix, name.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        // Catches ".." segments after normalising: "a/../../x" resolves outside the prefix and
        // throws. The trailing separator stops a sibling such as "dir-x" from matching "dir".
        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("程序路径不可用。");
        }
        return target;
    }

    /// <summary>
    /// Missing folders and missing or wrong files return false, but a reparse point or bad name
    /// throws instead. Only manifest files are checked, so extra files in the folder are ignored.
    /// </summary>
    private static bool VerifyRuntime(string directory) {
        if (!Directory.Exists(directory)) {
            return false;
        }
        CheckDirectory(directory);
        foreach (PayloadFile expected in EmbeddedBuild.Files) {
            string target = SafeFilePath(directory, expected.Name);
            CheckDirectory(System.IO.Path.GetDirectoryName(target));
            if (!VerifyFile(target, expected)) {
                return false;
            }
        }
        return true;
    }


    private static bool VerifyFile(string path, PayloadFile expected) {
        FileInfo info = new FileInfo(path);
        // Size and reparse-point checks run first, so a mismatched or linked file is rejected
        // without being hashed.
        if (!info.Exists || info.Length != expected.Bytes || (info.Attributes & FileAttributes.ReparsePoint) != 0) {
            return false;
        }
        using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha = SHA256.Create()) {
            return string.Equals(Hex(sha.ComputeHash(input)), expected.Sha256, StringComparison.Ordinal);
        }
    }

    private static string Hex(byte[] bytes) {
        // Produces lowercase hex with no separators; bytes 0xAB 0x01 give "ab01". Manifest hashes
        // must use the same form because the comparison is ordinal.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static void FocusExisting(string directory) {
        string expected = System.IO.Path.Combine(directory, "blue-star-helper.exe");
        // Matches first by process name, then by full executable path, so a helper started from
        // another build's folder is left alone.
        foreach (Process process in Process.GetProcessesByName("blue-star-helper")) {
            using (process) {
                try {
                    if (process.MainWindowHandle != IntPtr.Zero && string.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) {
                        ShowWindow(process.MainWindowHandle, 9);
                        SetForegroundWindow(process.MainWindowHandle);
                        break;
                    }
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }
    }
}

/// <summary>
/// Holds the expected '/'-separated relative name, lowercase hex SHA-256 and byte length of one
/// payload file.
/// </summary>
internal sealed class PayloadFile {
    internal readonly string Name;
    internal readonly string Sha256;
    internal readonly long Bytes;
    internal PayloadFile(string name, string sha256, long bytes) { Name = name; Sha256 = sha256; Bytes = bytes; }
}
