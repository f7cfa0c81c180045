/*
 * Runs the install part of the definition. The install command stores the entered password in the
 * definition's Config, then starts a background task that runs each step in order through
 * CommandRunner and records a result on every step and an overall InstallationState. The Running
 * state enables the cancel command and makes the install and uninstall commands ignore calls. Each
 * run gets its own cancellation source. Uninstall hands the failed step, or null, to the owner's
 * callback, and restart asks the user before acting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using RenbeLor.KioskInstaller.Constants;
using RenbeLor.KioskInstaller.Helpers;
using RenbeLor.KioskInstaller.Models;
using Application = System.Windows.Application;
using Process = System.Diagnostics.Process;

namespace RenbeLor.KioskInstaller.ViewModels
{
    public class InstallViewModel : BaseViewModel
    {
        private string password = "";
        private readonly string workingDirectory;
        /// <summary>
        /// Callback supplied by the owner; it receives the failed step, or null, when the user asks
        /// to uninstall.
        /// </summary>
        private readonly Action<InstallationStep> startUninstallation;
        private List<InstallationStep> steps;
        private InstallationResult installationState;
        
        public string Password
        {
            get => password;
            set => this.RaiseAndSetIfChanged(ref password, value);
        }

        public bool IsInstallButtonVisible { get; set; }

        public InstallDefinition InstallDefinition { get; private set; }

        public List<InstallationStep> Steps
        {
            get => steps;
            set => this.RaiseAndSetIfChanged(ref steps, value);
        }

        public InstallationResult InstallationState
        {
            get => installationState;
            set => this.RaiseAndSetIfChanged(ref installationState, value);
        }

        public ReactiveCommand<Unit, Unit> InstallCommand { get; set; }
        public ReactiveCommand<Unit, Unit> UninstallCommand { get; set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }
        public ReactiveCommand<Unit, Unit> OpenLogCommand { get; set; }
        public ReactiveCommand<Unit, Unit> RestartCommand { get; set; }

        private Task installationTask;

        public Task InstallationTask
        {
            get => installationTask;
            set => this.RaiseAndSetIfChanged(ref installationTask, value);
        }

        private CancellationTokenSource cancellationTokenSource;

        public CancellationTokenSource CancellationTokenSource
        {
            get => cancellationTokenSource;
            set => this.RaiseAndSetIfChanged(ref cancellationTokenSource, value);
        }

        public InstallViewModel(
            string workingDirectory,
            InstallDefinition definition,
            Action<InstallationStep> startUninstallation
        ) : base(typeof(InstallViewModel))
        {
            this.workingDirectory = workingDirectory;
            this.startUninstallation = startUninstallation;
            InstallDefinition = definition;
            // Only steps with an Install part are kept, so the rest of this class can use
            // x.Install without null checks. The list is new, but its step objects are the same
            // ones the definition holds.
            Steps = definition.Steps.Where(x => x.Install != null).ToList();

            InstallCommand = ReactiveCommand.CreateFromTask(
                async (Unit u) =>
                {
                    // skip if installing
                    if (InstallationState == InstallationResult.Running)
                    {
                        return u;
                    }

                    // set password
                    if (definition.Config.ContainsKey("KioskUserPassword"))
                    {
                        definition.Config["KioskUserPassword"] = Password;
                    }
                    else
                    {
                        definition.Config.Add("KioskUserPassword", Password);
                    }
                    // The task is started but not awaited, so the command completes as soon as the
                    // run has begun; step errors are handled inside the task.
                    StartInstallationTask();

                    return u;
                });
            UninstallCommand = ReactiveCommand.Create(
                (Unit u) =>
                {
                    // skip if installing
                    if (InstallationState == InstallationResult.Running)
                    {
                        return u;
                    }
            
                    logger.LogInformation("User started uninstallation process after failed installation");
                    // InstallationState is Fail only when at least one step is Fail, so Last
                    // always finds a match here. After a cancel, two steps can be Fail: the
                    // cancelled one and the next one, marked at the loop check. In that case Last
                    // picks the later one.
                    if (InstallationState == InstallationResult.Fail)
                    {
                        this.startUninstallation(
                            Steps.Last(x => x.Install.InstallationResult == InstallationResult.Fail)
                        );
                    }
                    else
                    {
                        // Any other state, such as Success, passes null.
                        this.startUninstallation(null);
                    }
            
                    return u;
                });

            // Exceptions from the command are logged and shown here, and ReactiveUI does not
            // rethrow them to the default handler.
            InstallCommand
                .ThrownExceptions
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    logger.LogError(x, "General error while installing the Kiosk application");
                    HandleError("General error while installing the Kiosk application", x);
                });

            OpenLogCommand = ReactiveCommand.CreateFromTask(async (Unit u) =>
            {
                // If the "logs" folder does not exist, GetFiles throws, and the error ends up in
                // the command's ThrownExceptions, where it is logged.
                var logFile = new DirectoryInfo("logs")
                    .GetFiles("*.log")
                    .OrderByDescending(x => x.CreationTimeUtc)
                    .FirstOrDefault();

                if (logFile != null)
                {
                    Process.Start("notepad", logFile.FullName);
                }

                return u;
            });
            OpenLogCommand.ThrownExceptions.Subscribe(x => logger.LogError(x, "Could not open the log file"));
            
            CancelCommand = ReactiveCommand.Create<Unit, Unit>(
                unit =>
                {
                    // A token from a CancellationTokenSource can always be cancelled, so this
                    // passes whenever a source exists. The request is then seen by the loop before
                    // the next step starts.
                    if (CancellationTokenSource.Token.CanBeCanceled)
                        CancellationTokenSource.Cancel();

                    return unit;
                },
                this
                    .WhenAnyValue(x => x.InstallationState)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Select(x => x == InstallationResult.Running)
            );
            
            RestartCommand = ReactiveCommand.Create(
                () =>
                {
                    // Restarter.RestartWindows is called only after the user answers Yes; the
                    // application then shuts down with exit code 1.
                    var result = MessageBox.Show("Are you ready to restart this computer?", "Restart computer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        Restarter.RestartWindows();
                        System.Windows.Application.Current.Shutdown(1);
                    }
                }
            );
            
            InstallCommand
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((u) =>
                {
                });
        }

        public void StartInstallation()
        {
            // Execute returns a cold observable, so the command runs only once it is subscribed.
            InstallCommand.Execute().Subscribe();
        }

        private void StartInstallationTask()
        {
            // A fresh source for each run means a cancel from an earlier run cannot stop this one.
            CancellationTokenSource = new CancellationTokenSource();
            var ct = CancellationTokenSource.Token;
            InstallationTask = Task.Run(async () =>
                    {
                        ct.ThrowIfCancellationRequested();
                        // Results left from an earlier run are reset to NotExecuted, so the final
                        // Any(Fail) check sees only this run.
                        if (Steps.Any(x => x.Install.InstallationResult != InstallationResult.NotExecuted))
                        {
                            Steps.ForEach(x => x.Install.InstallationResult = InstallationResult.NotExecuted);
                        }

                        logger.LogInformation("Installation has begun");
                        // This is set on the pool thread and is the value the install and
                        // uninstall commands check before ignoring a call.
                        InstallationState = InstallationResult.Running;

                        // One runner serves every step of this run and is built over the Config
                        // that already holds the password.
                        var commandRunner = new CommandRunner(LoggerFactory, InstallDefinition.Config);

                        logger.LogDebug($"Commands to run: {Steps.Count}");

                        foreach (var step in Steps)
                        {
                            // Cancellation is checked only between steps, so a step that is
                            // already running finishes first. The step that was due next is
                            // marked Fail, so the run ends as Fail.
                            if (ct.IsCancellationRequested)
                            {
                                step.Install.InstallationResult = InstallationResult.Fail;
                                break;
                            }

                            try
                            {
                                step.Install.InstallationResult = InstallationResult.Running;
                                logger.LogDebug("Running " + step.Install.Name);
                                // Powershell steps pass the whole Install part, while Cmd steps
                                // pass only the script file and arguments. Any other runner value
                                // throws, and the general catch below turns that into a logged
                                // Fail.
                                switch (step.Install.Runner)
                                {
                                    case Runners.Powershell:
                                        var powershellResult = await commandRunner.RunCommand(workingDirectory, step.Install);
                                        step.Install.InstallationResult = powershellResult == ExecutionResult.Success
                                            ? InstallationResult.Success
                                            : InstallationResult.Fail;
                                        break;
                                    case Runners.Cmd:
                                        var cmdResult = await commandRunner.RunCmdAsync(workingDirectory,
                                            step.Install.ScriptFile,
                                            step.Install.Arguments);
                                        step.Install.InstallationResult = cmdResult == ExecutionResult.Success
                                            ? InstallationResult.Success
                                            : InstallationResult.Fail;
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException();
                                }

                                // A failed step stops the run, so the steps after it stay
                                // NotExecuted.
                                if (step.Install.InstallationResult == InstallationResult.Fail)
                                {
                                    break;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // A step cancelled mid-run is marked Fail so that the overall
                                // state becomes Fail. The loop then continues and stops at the
                                // next check.
                                if (step.Install.InstallationResult == InstallationResult.Running)
                                {
                                    step.Install.InstallationResult = InstallationResult.Fail;
                                }
                            }
                            catch (Exception e)
                            {
                                logger.LogError(e, "Error while running " + step.Install.Name);
                                step.Install.InstallationResult = InstallationResult.Fail;
                                break;
                            }
                        }

                        // The run is Fail if any step failed, otherwise Success. A definition with
                        // no install steps therefore ends as Success.
                        InstallationState = Steps.Any(x => x.Install.InstallationResult == InstallationResult.Fail)
                            ? InstallationResult.Fail
                            : InstallationResult.Success;
                    },
                    CancellationTokenSource.Token);
        }
    }
}
