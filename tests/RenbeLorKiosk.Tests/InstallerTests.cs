using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RenbeLor.KioskInstaller.Constants;
using RenbeLor.KioskInstaller.Helpers;
using RenbeLor.KioskInstaller.Loggers;
using RenbeLor.KioskInstaller.Models;
using Xunit;

namespace RenbeLorKiosk.Tests
{
    public class InstallerTests
    {
        private readonly ReplaySubject<string> log = new ReplaySubject<string>();
        private readonly ILoggerFactory loggerFactory = new LoggerFactory();

        public InstallerTests()
        {
            // The installer's own live log provider, as App adds it.
            loggerFactory.AddProvider(new StreamLoggerProvider(new StreamLoggerConfig
            {
                MinLogLevel = LogLevel.Trace,
                Stream = log
            }));
        }

        private string LogText()
        {
            var lines = new List<string>();
            using (log.Subscribe(lines.Add))
            {
                return string.Join("\n", lines);
            }
        }

        private static InstallDefinition LoadShippedDefinition() =>
            JsonConvert.DeserializeObject<InstallDefinition>(File.ReadAllText("content/installation-definition.json"));

        [Fact]
        public void ShippedDefinition_HasCmdAndPowershellStepsWithBothHalves()
        {
            var definition = LoadShippedDefinition();

            Assert.Contains("KioskUserPassword", definition.Config.Keys);
            Assert.Equal(new[] { Runners.Cmd, Runners.Powershell }, definition.Steps.Select(x => x.Install.Runner));
            Assert.All(definition.Steps, step => Assert.Equal(step.Install.Runner, step.Uninstall.Runner));
        }

        [Theory]
        [InlineData("-c \"echo step done\"", ExecutionResult.Success)]
        [InlineData("-c \"echo step broke >&2\"", ExecutionResult.Error)]
        [InlineData("-c \"echo step broke; exit 3\"", ExecutionResult.Error)]
        [InlineData("-c \"yes step broke | head -c 200000 >&2\"", ExecutionResult.Error)]
        public async Task CmdStep_FailsOnStandardErrorOrExitCode(string arguments, ExecutionResult expected)
        {
            var runner = new CommandRunner(loggerFactory, new Dictionary<string, string>());

            // RunCmdAsync blocks its caller, so it runs on the pool to be timed out if it hangs.
            var result = await Task.Run(() => runner.RunCmdAsync(Path.GetTempPath(), "/bin/sh", arguments))
                .WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal(expected, result);
            Assert.Contains(expected == ExecutionResult.Success ? "step done" : "step broke", LogText());
        }

        [Fact]
        public async Task CmdStep_ThatCannotStart_Fails()
        {
            var runner = new CommandRunner(loggerFactory, new Dictionary<string, string>());

            var result = await runner.RunCmdAsync(Path.GetTempPath(), "no-such-program-here");

            Assert.Equal(ExecutionResult.Error, result);
        }

        [Fact]
        public async Task PowershellStep_RunsScriptWithConfigValuesAsEnvironment()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(directory, "step.ps1"), "Write-Output \"user $env:KioskUserName has $env:KioskUserPassword\"");
            var config = new Dictionary<string, string> { ["KioskUserName"] = "kiosk", ["KioskUserPassword"] = "s3cret" };
            var runner = new CommandRunner(loggerFactory, config);

            var result = await runner.RunCommand(directory, new InstallationStepDefinition { ScriptFile = "./step.ps1" });

            Assert.Equal(ExecutionResult.Success, result);
            Assert.Contains("user kiosk has s3cret", LogText());
        }

        [Fact]
        public async Task ShippedPowershellStep_RefusesEmptyPassword()
        {
            var definition = LoadShippedDefinition();
            var step = definition.Steps.Single(x => x.Install.Runner == Runners.Powershell).Install;
            var runner = new CommandRunner(loggerFactory, definition.Config);

            var result = await runner.RunCommand("content", step);

            Assert.Equal(ExecutionResult.Error, result);
            Assert.Contains("KioskUserPassword is empty", LogText());
        }
    }
}
