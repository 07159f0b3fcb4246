/*
 * Runs the update helper's Program.Run in-process off Windows, using command lines built by
 * ElevatedUpdateHelperRunner and jobs written by UpdateJobFile, and checks the exit code and the
 * single output line. Off Windows the engine reports that it is not supported. Requests that reach
 * the engine end with 50 and that message, and requests refused earlier end with 20 and a bad_job
 * message. Shell scripts at the launcher's path capture how hand-overs restart it, and others
 * answer the launcher probe. Each test uses its own temporary root, deleted on dispose.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Releases;
using Cymevo.Updater;

namespace Cymevo.UpdateHelper.Tests;

/// <summary>The helper's start as the launcher calls it, off Windows where the engine answers "Windows only".</summary>
public sealed class HelperTests : IDisposable
{
    private const string ReleaseId = "0190a5b4-7c2e-7d3f-8a1b-123456789abc";
    /// <summary>
    /// The exact line the helper prints when the engine refuses to run off Windows.
    /// </summary>
    private static readonly string WindowsOnly = "io_error: " + Cymevo.Updater.Updater.NotSupportedMessage;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "helper-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Skipping in the constructor skips every test in the class on Windows.
    /// </summary>
    public HelperTests() => Assert.SkipWhen(OperatingSystem.IsWindows(), "the off-Windows answers and POSIX stand-ins");

    public void Dispose()
    {
        // Only tests that write jobs or scripts create the root, hence the existence check.
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Theory]
    [InlineData("apply")]
    [InlineData("recover")]
    [InlineData("uninstall")]
    public void Each_command_line_reaches_the_engine(string verb)
    {
        // ApplyCommandLine can return null, hence the null-forgiving operator where the command
        // line is run.
        var commandLine = verb switch
        {
            "apply" => ElevatedUpdateHelperRunner.ApplyCommandLine(WriteJob(), Environment.ProcessId),
            "recover" => ElevatedUpdateHelperRunner.RecoverWaitedCommandLine,
            _ => Program.UninstallVerb,
        };

        Assert.Equal((50, WindowsOnly), Run(commandLine!));
        // No CymeVo folder appears, so the engine refused before creating anything.
        Assert.False(Directory.Exists(Path.Combine(_root, "CymeVo")));
    }

    [Theory]
    [InlineData("self-update")]
    [InlineData("recover")]
    public void A_hand_over_waits_for_the_launcher_and_starts_it_again_with_the_outcome(string verb)
    {
        // A shell script at the launcher's path writes the arguments it is started with into a
        // file named args beside itself.
        var launcher = Script(Path.Combine(_root, "CymeVo", "Launcher", "CymeVoLauncher.exe"), "echo \"$@\" > \"$(dirname \"$0\")/args\"");
        // A process that exits after 0.3 seconds gives the helper a real process id to wait on;
        // HasExited afterwards shows the helper waited for it.
        using var handingOver = Process.Start("sleep", "0.3");

        var (code, line) = Run((verb == "recover" ? ElevatedUpdateHelperRunner.RecoverCommandLine(handingOver.Id)
            : ElevatedUpdateHelperRunner.SelfUpdateCommandLine(WriteJob(), handingOver.Id))!);

        Assert.True(handingOver.HasExited);
        Assert.Equal((50, WindowsOnly + "; the launcher was started again"), (code, line));
        var args = Path.Combine(Path.GetDirectoryName(launcher)!, "args");
        // The restarted script runs apart from the helper, so its output file is polled for up to
        // five seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(args) && File.ReadAllText(args).Length > 0, 5000));
        // The restart passes only the outcome code, the text before the colon in the helper's
        // line.
        Assert.Equal("--after-self-update io_error", File.ReadAllText(args).Trim());
    }

    /// <summary>
    /// A relative job path, a recover with process id 0, and an unknown verb are each refused with
    /// code 20 before the engine runs.
    /// </summary>
    [Theory]
    [InlineData("apply rel.json 5", "bad_job: the job path is not an absolute path")]
    [InlineData("recover 0", "bad_job: the helper takes")]
    [InlineData("repair 5", "bad_job: the helper takes")]
    public void A_command_line_the_launcher_does_not_build_is_a_bad_job(string commandLine, string expected)
    {
        var (code, line) = Run(commandLine);
        Assert.Equal(20, code);
        Assert.StartsWith(expected, line);
    }

    /// <summary>
    /// Each row changes one member of a valid job, or removes it when the value is null. Paths must
    /// be absolute with no quote, '.' or '..' parts. At most 8 removals are allowed. A
    /// replace_classic of the wrong JSON type fails the whole read.
    /// </summary>
    [Theory]
    [InlineData("cache_dir", null, 20, "the job's cache_dir is missing or not text")]
    [InlineData("manifest_path", "\"jobs/m.json\"", 20, "the manifest_path is not an absolute path")]
    [InlineData("signature_path", "\"/j/../s.json\"", 20, "the signature_path has a quote or a '.' or '..' part")]
    [InlineData("remove", "[{},{},{},{},{},{},{},{},{}]", 20, "the job names more than 8 installations for removal")]
    [InlineData("remove", "[{\"release_id\":\"r\",\"manifest_path\":\"m\",\"signature_path\":\"/s\"}]", 20, "the removal's manifest_path is not an absolute path")]
    [InlineData("replace_classic", "\"yes\"", 20, "the job cannot be read (InvalidOperationException)")]
    // Removal copies that cannot be read go on to the engine, which keeps that installation.
    [InlineData("remove", "[{\"release_id\":\"r\",\"manifest_path\":\"/no/m\",\"signature_path\":\"/no/s\"}]", 50, "the updater is not supported")]
    public void The_job_file_and_its_paths_are_held_to_the_rules(string member, string? value, int code, string expected)
    {
        var path = WriteJob();
        var job = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // Assigning null leaves a JSON null member, so for null the member is removed entirely
        // instead.
        job[member] = value is null ? null : JsonNode.Parse(value);
        if (value is null) job.Remove(member);
        File.WriteAllText(path, job.ToJsonString());

        var (exit, line) = Run(ElevatedUpdateHelperRunner.ApplyCommandLine(path, 5)!);

        Assert.Equal(code, exit);
        Assert.Contains(expected, line);
    }

    /// <summary>
    /// The script echoes its second argument, which the probe passes as the nonce, followed by a
    /// version. A pass needs the echoed nonce, the expected version and a zero exit within two
    /// seconds, so the sleeping script fails.
    /// </summary>
    [Theory]
    [InlineData("echo \"$2 1.2.3\"", "1.2.3", true)]
    [InlineData("echo \"$2 1.2.3\"", "1.2.4", false)]
    [InlineData("echo \"$2 1.2.3\"; exit 3", "1.2.3", false)]
    [InlineData("exec sleep 5", "1.2.3", false)]
    public void The_probe_passes_only_the_nonce_and_version_of_a_launcher_that_ends_well(string answer, string version, bool passed)
    {
        var launcher = Script(Path.Combine(_root, "CymeVoLauncher.exe"), answer);
        Assert.Equal(passed, LauncherProbe.Probe(launcher, version, TimeSpan.FromSeconds(2)).Passed);
    }

    /// <summary>A job as the launcher writes it, its manifest and signature copies beside it.</summary>
    private string WriteJob() =>
        UpdateJobFile.Write(Path.Combine(_root, "jobs"), Path.Combine(_root, "cache"), ReleaseId, "{}"u8, "{}"u8, out _, out var problem)?.JobPath
        ?? throw new InvalidOperationException(problem);

    /// <summary>The arguments Windows hands the helper for a command line: quoted values lose their quotes.</summary>
    private (int, string) Run(string commandLine)
    {
        // Splits on whitespace but keeps double-quoted runs whole and strips their quotes: apply
        // "/t/a b/j.json" 5 gives three arguments.
        var args = Regex.Matches(commandLine, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
        var output = new StringWriter();
        // Passing _root makes the helper look for the CymeVo folder and the launcher under this
        // test's root.
        var code = Program.Run(args, _root, output);
        return (code, output.ToString().Trim());
    }

    private static string Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A shebang script with execute permission can be started directly as the launcher
        // executable.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
