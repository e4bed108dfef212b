/*
 * Starts the built launcher under mono and checks from outside what a user would see: which helper
 * process it starts, the exit codes it returns, what it unpacks and the dialog it shows. The
 * expected payload is read once from the zip embedded in the launcher assembly, and its SHA-256
 * hex names the folder the launcher must unpack into. Helpers are found by scanning /proc command
 * lines for this test's own home path. Dispose kills those helpers and every started process
 * before deleting the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

// Runs the built launcher under Mono as a user starts it. Each test gets its own XDG_DATA_HOME,
// which Mono takes as LocalApplicationData, and ends every process that it starts.
public sealed class LauncherTests : IDisposable {
    private const string ProductName = "蓝色星原奇波工具箱";
    private static readonly string LauncherPath = Path.Combine(AppContext.BaseDirectory, "Launcher.exe");
    /// <summary>
    /// Loaded only to read the embedded zip and reach a private method by reflection; the launcher
    /// is never run inside the test process.
    /// </summary>
    private static readonly Assembly LauncherAssembly = Assembly.LoadFile(LauncherPath);
    private static readonly byte[] PayloadZip = ReadPayloadZip();
    /// <summary>
    /// The tests expect the unpacked folder to be named by exactly this lowercase hex, so any
    /// change to the payload moves the expected folder.
    /// </summary>
    private static readonly string PayloadHash = Convert.ToHexStringLower(SHA256.HashData(PayloadZip));
    /// <summary>
    /// xUnit builds one instance per test, so each test gets an empty data home of its own.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("launcher-test-").FullName;
    private readonly List<Process> started = new List<Process>();

    public void Dispose() {
        // Helpers are started by the launcher, not by this class, so they are not in started and
        // must be found through /proc.
        foreach (int id in HelperIds()) {
            using (Process helper = Process.GetProcessById(id)) { helper.Kill(); }
        }
        foreach (Process process in started) {
            if (!process.HasExited) { process.Kill(); }
            process.Dispose();
        }
        // Deleted last, once no process started here is left running in the folder.
        Directory.Delete(home, true);
    }

    [Fact]
    public void StartRunsTheHelperFromThePayloadFolderAndPassesOnItsExitCode() {
        Process launcher = Launch(home);
        // Matching this full path proves the helper ran from the folder named by the payload hash.
        string helperPath = Path.Combine(Runtime(home), PayloadHash, "blue-star-helper.exe");
        // FirstOrDefault yields 0 when nothing matches, which WaitFor treats as not found yet.
        int helperId = WaitFor(() => HelperIds().FirstOrDefault(id => CommandLine(id).Contains(helperPath)), "the helper");
        using (Process helper = Process.GetProcessById(helperId)) { helper.Kill(); }
        Assert.True(launcher.WaitForExit(60000));
        // Mono reports a child ended by SIGKILL with exit code 128 + 9.
        Assert.Equal(137, launcher.ExitCode);
    }

    [Fact]
    public void VerifyOnlyUnpacksThePayloadWithoutStartingTheHelperAndRefusesALinkedFolder() {
        // Exit 0 without any helper, and every zip entry unpacked byte for byte.
        Assert.Equal(0, Run(home, "--verify-only"));
        Assert.Empty(HelperIds());
        AssertHoldsPayload(Path.Combine(Runtime(home), PayloadHash));

        // The launcher must exit by itself, so a dialog waiting for OK would fail the run.
        string target = Directory.CreateDirectory(Path.Combine(home, "target")).FullName;
        string link = Path.Combine(home, "link");
        Directory.CreateSymbolicLink(link, target);
        // The data home itself is a symbolic link here; the launcher must exit 1 and write nothing
        // through it into target.
        Assert.Equal(1, Run(link, "--verify-only"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
    }

    [Fact]
    public void AVerifiedRuntimeIsReusedAndAChangedOneIsMovedAsideAndUnpackedAgain() {
        string dir = Path.Combine(Runtime(home), PayloadHash);
        string changed = Path.Combine(dir, "resources", "mappings.json");
        Assert.Equal(0, Run(home, "--verify-only"));
        DateTime written = File.GetLastWriteTimeUtc(changed);
        // Waits over a second so that a rewrite would show a new last-write time even where
        // timestamps have one-second resolution.
        Thread.Sleep(1100);
        Assert.Equal(0, Run(home, "--verify-only"));
        // One folder and an unchanged timestamp mean the second run reused the unpacked files.
        Assert.Equal(new[] { dir }, Directory.GetDirectories(Runtime(home)));
        Assert.Equal(written, File.GetLastWriteTimeUtc(changed));

        File.AppendAllText(changed, "x");
        Assert.Equal(0, Run(home, "--verify-only"));
        string aside = Assert.Single(Directory.GetDirectories(Runtime(home), PayloadHash + ".previous-*"));
        // The aside folder name must end in exactly 32 lowercase hex characters after
        // ".previous-".
        Assert.Matches("^[0-9a-f]{32}$", Path.GetFileName(aside).Substring(PayloadHash.Length + ".previous-".Length));
        Assert.EndsWith("x", File.ReadAllText(Path.Combine(aside, "resources", "mappings.json")));
        AssertHoldsPayload(dir);
    }

    [Fact]
    public void AnyOtherArgumentShowsTheFailureDialogAndExitsOneAfterOk() {
        Process launcher = Launch(home, "--other");
        // An empty name pattern matches every visible window and getwindowname prints each title
        // on its own line; 1 only marks the dialog as found.
        WaitFor(() => Xdotool("search", "--onlyvisible", "--name", "", "getwindowname", "%@").Split('\n').Contains(ProductName) ? 1 : 0, "the dialog");
        Assert.False(launcher.HasExited);
        // With an unknown argument nothing is unpacked before OK is pressed.
        Assert.False(Directory.Exists(Path.Combine(home, "BlueStarQiboToolbox")));
        // Finds the window titled exactly OK and clicks 10 pixels in from its corner.
        Xdotool("search", "--onlyvisible", "--name", "^OK$", "mousemove", "--window", "%1", "10", "10", "click", "1");
        Assert.True(launcher.WaitForExit(60000));
        Assert.Equal(1, launcher.ExitCode);
    }

    [Fact]
    public void SafeFilePathRefusesNamesThatCouldLeaveTheRuntimeFolder() {
        MethodInfo safeFilePath = LauncherAssembly.GetType("Launcher").GetMethod("SafeFilePath", BindingFlags.NonPublic | BindingFlags.Static);
        foreach (string name in new[] { "c:evil.txt", "resources\\evil.txt", "/etc/evil.txt", "resources/../../evil.txt" }) {
            // Invoke wraps whatever the method throws, so the IOException is checked as the inner
            // exception.
            TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => safeFilePath.Invoke(null, new object[] { home, name }));
            Assert.IsType<IOException>(refused.InnerException);
        }
    }

    private static string Runtime(string dataHome) {
        return Path.Combine(dataHome, "BlueStarQiboToolbox", "Runtime");
    }

    private static byte[] ReadPayloadZip() {
        using (Stream stream = LauncherAssembly.GetManifestResourceStream("qibo.payload.zip"))
        using (MemoryStream copy = new MemoryStream()) {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    private static void AssertHoldsPayload(string dir) {
        // Only files listed in the zip are compared; extra files in dir do not fail the check.
        using (ZipArchive archive = new ZipArchive(new MemoryStream(PayloadZip))) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                using (Stream input = entry.Open())
                using (MemoryStream expected = new MemoryStream()) {
                    input.CopyTo(expected);
                    Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(dir, entry.FullName)));
                }
            }
        }
    }

    private Process Launch(string dataHome, params string[] args) {
        // UseShellExecute must be false for ArgumentList and Environment to take effect.
        ProcessStartInfo info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(LauncherPath);
        foreach (string arg in args) { info.ArgumentList.Add(arg); }
        info.Environment["XDG_DATA_HOME"] = dataHome;
        Process process = Process.Start(info);
        started.Add(process);
        return process;
    }

    private int Run(string dataHome, params string[] args) {
        Process process = Launch(dataHome, args);
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    // Helpers started from this test's folder, found by their command lines.
    private IEnumerable<int> HelperIds() {
        List<int> ids = new List<int>();
        // Each numeric entry under /proc is a running process id.
        foreach (string dir in Directory.GetDirectories("/proc")) {
            if (int.TryParse(Path.GetFileName(dir), out int id)) {
                string commandLine = CommandLine(id);
                if (commandLine.Contains(home) && commandLine.Contains("blue-star-helper.exe")) {
                    ids.Add(id);
                }
            }
        }
        return ids;
    }

    private static string CommandLine(int id) {
        // Arguments in cmdline are separated by NUL; a process that ends before it is read yields
        // an empty string, which matches nothing.
        try { return File.ReadAllText("/proc/" + id + "/cmdline").Replace('\0', ' '); }
        catch (IOException) { return ""; }
    }

    private static int WaitFor(Func<int> find, string what) {
        // Polls every 200 ms and gives up after 60 s.
        for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(200)) {
            int found = find();
            if (found != 0) {
                return found;
            }
        }
        throw new TimeoutException("Timed out waiting for " + what + ".");
    }

    private static string Xdotool(params string[] args) {
        ProcessStartInfo info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info)) {
            // Output is read to the end before waiting, so a full pipe cannot keep xdotool from
            // exiting.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
