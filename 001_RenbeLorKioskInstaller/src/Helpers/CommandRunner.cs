/*
 * Runs installation work, either as an external process or as PowerShell script text, logs
 * everything the child produces and reduces the outcome to ExecutionResult Success or Error.
 * RunCmdAsync stands alone. RunCommand builds a runspace that carries the configuration values as
 * environment variables and stores it in the runspace field. RunScriptAsync then runs the step's
 * script inside that runspace, so it depends on the field having been created and opened first.
 * Because the field is shared, an instance handles one RunCommand at a time. Failures are logged
 * and turned into Error rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenbeLor.KioskInstaller.Constants;
using RenbeLor.KioskInstaller.Models;

namespace RenbeLor.KioskInstaller.Helpers
{
    public class CommandRunner
    {
        private ILogger<CommandRunner> logger;
        /// <summary>
        /// Key/value pairs exposed to every PowerShell run as environment variables. The field
        /// keeps the caller's dictionary by reference.
        /// </summary>
        private readonly Dictionary<string, string> configValues;
        /// <summary>
        /// Replaced on each RunCommand call and read by RunScriptAsync. It stays null until the
        /// first RunCommand.
        /// </summary>
        private Runspace runspace = null;

        public CommandRunner(ILoggerFactory loggerFactory, Dictionary<string, string> configValues)
        {
            logger = loggerFactory.CreateLogger<CommandRunner>();
            this.configValues = configValues;
        }

        /// <summary>
        /// Starts scriptLocation as a process in currentDir and does all its work before returning,
        /// so the task it hands back is already complete. If the process cannot start, the result
        /// is Error and no output is read.
        /// </summary>
        public Task<ExecutionResult> RunCmdAsync(
            string currentDir,
            string scriptLocation,
            string scriptArguments = ""
        )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.Verb = "runas";
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.WorkingDirectory = currentDir;

            startInfo.FileName = scriptLocation;

            // A null or empty argument string leaves Arguments at its default.
            if (!string.IsNullOrEmpty(scriptArguments))
            {
                startInfo.Arguments = scriptArguments;
            }

            using Process process = new Process();
            process.StartInfo = startInfo;

            ExecutionResult result = ExecutionResult.Success;

            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                result = ExecutionResult.Error;
                logger.LogError("CMD error: " + e.ToString());
                return Task.FromResult(result);
            }

            // Standard error is read alongside, so a child that fills that pipe cannot block.
            var runErrorTask = process.StandardError.ReadToEndAsync();

            // Polls until the process exits and logs standard output line by line. An empty line
            // or the end of the stream ends a burst, and the loop then waits 250 ms before
            // checking again.
            while (!process.HasExited)
            {
                while (true)
                {
                    string line;

                    if (!string.IsNullOrEmpty(line = process.StandardOutput.ReadLine()))
                    {
                        logger.LogDebug(line);
                    }
                    else
                    {
                        break;
                    }
                }

                Thread.Sleep(250);
            }

            // Drains whatever the process wrote after the last poll, now that it has exited.
            string output = process.StandardOutput.ReadToEnd();
            // Blocks until the concurrent standard error read finishes.
            string runError = runErrorTask.Result;

            if (!string.IsNullOrEmpty(output))
            {
                logger.LogDebug(output);
            }

            // Any text on standard error or a non-zero exit code marks the run as failed.
            if (!string.IsNullOrEmpty(runError) || process.ExitCode != 0)
            {
                logger.LogDebug(runError);
                result = ExecutionResult.Error;
                logger.LogDebug(string.Format("Error during the execution of {0}.", scriptLocation));
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Runs step.ScriptFile as PowerShell script text in a fresh runspace whose current
        /// location is currentDir. A setup failure, or any exception while opening or running,
        /// yields Error.
        /// </summary>
        public async Task<ExecutionResult> RunCommand(string currentDir, InstallationStepDefinition step)
        {
            try
            {
                var initialSessionState = InitialSessionState.CreateDefault();
                // Execution policies exist on Windows only; elsewhere PowerShell refuses to set one.
                if (OperatingSystem.IsWindows())
                {
                    initialSessionState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
                }

                // Each config entry becomes an environment variable named by its key, and the key
                // is also used as the description.
                var envVariables = configValues.Select(x => new
                    SessionStateVariableEntry(x.Key, x.Value, x.Key));
                initialSessionState.EnvironmentVariables.Add(envVariables);

                runspace = RunspaceFactory.CreateRunspace(initialSessionState);
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Could not setup PowerShell console");
                return ExecutionResult.Error;
            }

            try
            {
                runspace.Open();
                // Polls the state up to 10 times at 150 ms each, about 1.5 s at most, and
                // continues even if the runspace never reports Opened. A later failure then lands
                // in the catch.
                const int maxCounter = 10;

                for (int counter = 0; counter < maxCounter; counter++)
                {
                    logger.LogTrace(string.Format("Runspace state: {0}, reason: {1}", runspace.RunspaceStateInfo.State, runspace.RunspaceStateInfo.Reason));
                    Thread.Sleep(150);

                    if (runspace.RunspaceStateInfo.State == RunspaceState.Opened)
                    {
                        break;
                    }
                }

                // Relative paths in the script resolve against currentDir.
                runspace.SessionStateProxy.Path.SetLocation(currentDir);

                var result = await RunScriptAsync(
                    step.ScriptFile,
                    $"Running command: {step.ScriptFile} at: {currentDir}"
                );
                runspace.Close();

                return result;
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Could not run PowerShell script or create a runspace");
                return ExecutionResult.Error;
            }
            finally
            {
                // Runs on every path after creation, including after the explicit Close.
                runspace.Dispose();
            }
        }

        /// <summary>
        /// Runs script in the shared runspace and writes each PowerShell stream to the log as
        /// records arrive.
        /// </summary>
        private async Task<ExecutionResult> RunScriptAsync(string script, string scriptComment)
        {
            logger.LogDebug($"Running '{script}'\n{scriptComment}.\n\n");
            using PowerShell powerShellCommand = PowerShell.Create();
            powerShellCommand.AddScript(script);
            powerShellCommand.Runspace = runspace;
            // Holds the text of the last progress record, so an identical record reported again,
            // such as the same percentage twice in a row, is logged only once.
            string lastProgress = "";

            powerShellCommand.Streams.Debug.DataAdded += (sender, args) =>
            {
                logger.LogDebug($"[DEBUG] - {powerShellCommand.Streams.Debug[args.Index]}");
            };
            powerShellCommand.Streams.Information.DataAdded += (sender, args) =>
            {
                logger.LogDebug($"[INF] - {powerShellCommand.Streams.Information[args.Index]}");
            };
            powerShellCommand.Streams.Warning.DataAdded += (sender, args) =>
            {
                logger.LogDebug($"[WRN] - {powerShellCommand.Streams.Warning[args.Index]}");
            };
            powerShellCommand.Streams.Error.DataAdded += (sender, args) =>
            {
                logger.LogDebug($"[ERR] - {powerShellCommand.Streams.Error[args.Index]}");
            };
            powerShellCommand.Streams.Progress.DataAdded += (sender, args) =>
            {
                var record = powerShellCommand.Streams.Progress[args.Index];

                if (lastProgress == record.ToString())
                {
                    return;
                }

                logger.LogDebug($"[PRG] - {record}");
                lastProgress = record.ToString();
            };

            var runResult = ExecutionResult.Success;

            try
            {
                var psOutput = await powerShellCommand.InvokeAsync();

                foreach (var outputItem in psOutput)
                {
                    logger.LogDebug(outputItem.ToString());
                }

                // Any record left in the error stream marks the run as failed even when
                // InvokeAsync returned normally, so non-terminating errors also count.
                foreach (var errorOutput in powerShellCommand.Streams.Error)
                {
                    runResult = ExecutionResult.Error;
                    logger.LogError($"PowerShell error: {errorOutput}");
                }
            }
            catch (RuntimeException e)
            {
                // Terminating script errors arrive as RuntimeException. Other exceptions get a
                // different log label, but both yield Error.
                logger.LogCritical($"Runtime error: {e.Message}");
                logger.LogDebug("\n\n");
                runResult = ExecutionResult.Error;
            }
            catch (Exception e)
            {
                logger.LogCritical($"General error: {e.Message}");
                logger.LogDebug("\n\n");
                runResult = ExecutionResult.Error;
            }

            logger.LogDebug($"\n-----------------------------\n");

            return runResult;
        }
    }
}
