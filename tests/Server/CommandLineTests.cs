using System.Diagnostics;
using Rensadex.ConflictManager;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Tests.Server;

/// <summary>The program's command-line modes, run as the process a user starts.</summary>
public sealed class CommandLineTests
{
    /// <summary>
    /// Runs the built program as a separate dotnet process and returns its exit code and standard
    /// output.
    /// </summary>
    private static (int ExitCode, string Output) Run(params string[] arguments)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        // The working directory is the temp folder, not the directory the tests run from.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
        // The dll path is fixed to the Debug build for net10.0, so that build must exist before
        // these tests run.
        foreach (var argument in (string[])[Path.Combine(root.FullName, "Rensadex/bin/Debug/net10.0/Rensadex.dll"), .. arguments])
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // All output is read before waiting for exit, so a full pipe cannot stall the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void Help_prints_the_usage_and_selftest_passes_every_subsystem()
    {
        var help = Run("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("--net.install-service", help.Output);
        var selftest = Run("--selftest");
        Assert.Equal(0, selftest.ExitCode);
        Assert.Contains("Running OperatorConsole self-test...", selftest.Output);
        Assert.EndsWith("All subsystem self-tests passed.", selftest.Output.TrimEnd());
    }

    [Fact]
    public void The_service_is_installed_into_and_removed_from_the_directory_the_setting_names()
    {
        var directory = Directory.CreateTempSubdirectory("rensadex-units-").FullName;
        // The setting sends the unit file to a temp directory instead of the default location.
        Assert.Equal(0, Run($"--ServiceInstaller:Directory={directory}", "--net.install-service").ExitCode);
        var unit = File.ReadAllText(Path.Combine(directory, "rensadex-runtime.service"));
        Assert.Contains("Rensadex.dll", unit);
        Assert.Contains("WantedBy=multi-user.target", unit);
        Assert.Equal(0, Run($"--ServiceInstaller:Directory={directory}", "--net.uninstall-service").ExitCode);
        // Uninstalling removes the unit file and leaves nothing else behind.
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public void The_selftest_fails_on_the_first_rule_a_subsystem_breaks()
    {
        // With every lock granted, the self-test stops at the first rule it checks that fails and
        // throws that rule's message.
        var failure = Assert.Throws<InvalidOperationException>(() => ConflictManagerSpec.RunSelfTest(new GrantEveryLock()));
        Assert.Equal("ConflictManager: an automation does not take another automation's live lock.", failure.Message);
    }

    /// <summary>A conflict manager that has lost its rules: every lock is granted.</summary>
    private sealed class GrantEveryLock : IConflictManager
    {
        public Task<bool> TryAcquireLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, OperatorKind operatorKind, TimeSpan timeToLive, CancellationToken cancellationToken) => Task.FromResult(true);

        public Task ReleaseLockAsync(ConsumerId consumerId, string resourceTarget, OperatorId operatorId, CancellationToken cancellationToken) => Task.CompletedTask;

        public IReadOnlyList<ConflictLockStatus> GetStatus() => [];
    }
}
