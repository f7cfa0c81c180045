/*
 * Runs the uninstall half of an install definition on a background task and exposes its progress
 * to bound views. The step list keeps the definition's steps that have an uninstall part,
 * optionally cut off at a last installed step, and is reversed so later steps are undone first.
 * StartUninstallation launches the work, and CancelCommand, enabled only while the run is Running,
 * stops it between steps. Each step's result is written on its Uninstall definition, and the
 * overall state is set from those results when the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using RenbeLor.KioskInstaller.Constants;
using RenbeLor.KioskInstaller.Helpers;
using RenbeLor.KioskInstaller.Models;

namespace RenbeLor.KioskInstaller.ViewModels
{
    public class UninstallViewModel : BaseViewModel
    {
        private readonly string workingDirectory;

        private List<InstallationStep> steps;
        private InstallationResult installationState;
        private InstallationStep lastInstallationStep;
        private Task installationTask;
        private CancellationTokenSource cancellationTokenSource;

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

        public InstallationStep LastInstallationStep
        {
            get => lastInstallationStep;
            set => this.RaiseAndSetIfChanged(ref lastInstallationStep, value);
        }

        public ReactiveCommand<Unit, Unit> InstallCommand { get; set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }
        public ReactiveCommand<Unit, Unit> OpenLogCommand { get; set; }
        public ReactiveCommand<Unit, Unit> RestartCommand { get; set; }
        public Task InstallationTask
        {
            get => installationTask;
            set => this.RaiseAndSetIfChanged(ref installationTask, value);
        }

        public CancellationTokenSource CancellationTokenSource
        {
            get => cancellationTokenSource;
            set => this.RaiseAndSetIfChanged(ref cancellationTokenSource, value);
        }

        /// <summary>
        /// When lastInstallationStep is given, only steps up to and including it are undone; when
        /// it is null, every step with an uninstall part is kept.
        /// </summary>
        public UninstallViewModel(string workingDirectory, InstallDefinition definition, InstallationStep lastInstallationStep = null) : base(typeof(UninstallViewModel))
        {
            this.workingDirectory = workingDirectory;
            InstallDefinition = definition;
            CalculateSteps(lastInstallationStep);

            OpenLogCommand =
                ReactiveCommand.CreateFromTask<Unit, Unit>(async u =>
                {
                    // The relative path resolves against the process's current directory, not
                    // against workingDirectory.
                    var dir = new DirectoryInfo("logs");
                    // Picks the newest file by creation time; when there are no .log files,
                    // nothing is opened.
                    var latestFile = dir.GetFiles("*.log").OrderByDescending(x => x.CreationTimeUtc).FirstOrDefault();
                    if (latestFile != null)
                    {
                        Process.Start("notepad", latestFile.FullName);
                    }

                    return u;
                }, outputScheduler: null);
            // A missing "logs" folder makes GetFiles throw; the error is logged here.
            OpenLogCommand.ThrownExceptions.Subscribe(x => logger.LogError(x, "Could not open the log file"));

            CancelCommand = ReactiveCommand.Create<Unit, Unit>(unit =>
            {
                // The command is enabled only while InstallationState is Running. That state is
                // set inside the task that StartWorkTask starts after creating the source, so the
                // source exists by the time this runs.
                if (CancellationTokenSource.Token.CanBeCanceled)
                {
                    CancellationTokenSource.Cancel();
                }
                return unit;
            },
            this.WhenAnyValue(x => x.InstallationState)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(x => x == InstallationResult.Running)
            );

            // Asks for confirmation first; answering No does nothing more and leaves the app
            // running.
            RestartCommand = ReactiveCommand.Create(() =>
            {
                if (MessageBox.Show("Are you ready to restart this computer?", "Restart computer",
                    MessageBoxButton.YesNo, MessageBoxImage.Question)
                    == MessageBoxResult.Yes)
                {
                    Restarter.RestartWindows();

                    // Close the app, leaving it in a paused states while the restarting happens
                    Application.Current.Shutdown(1);
                }
            });

            // Runs each time the view model is activated, which UninstallPage does in its
            // constructor, and the subscription is disposed on deactivation. WhenAnyValue emits
            // the property's current value first, so Steps is recomputed from that value straight
            // away.
            this.WhenActivated(disposables =>
            {
                this.WhenAnyValue(x => x.LastInstallationStep)
                    .Subscribe(x =>
                    {
                        // Recomputes the list from the new LastInstallationStep value.
                        CalculateSteps(x);
                    })
                    .DisposeWith(disposables);
            });
        }

        /// <summary>
        /// Returns at once; the work goes on in InstallationTask.
        /// </summary>
        public void StartUninstallation()
        {
            StartWorkTask();
        }

        /// <summary>
        /// Example: five definition steps where indexes 1 and 3 have no Uninstall part and the last
        /// step is index 3. Indexes 0 and 2 pass the filter, so Steps becomes [2, 0].
        /// </summary>
        private void CalculateSteps(InstallationStep lastInstallationStep)
        {
            if (lastInstallationStep != null)
            {
                // InstallationStep does not override Equals, so this finds the same object
                // instance. If none matches, lastIndex is -1 and no step is kept.
                var lastIndex = InstallDefinition.Steps.FindIndex(x => x.Equals(lastInstallationStep));

                Steps = InstallDefinition.Steps
                    .Where((x, i) => x.Uninstall != null && i <= lastIndex)
                    .ToList();
            }
            else
            {
                Steps = InstallDefinition.Steps.Where(x => x.Uninstall != null).ToList();
            }

            // Reversing runs the uninstalls in the opposite order to installation, so the last
            // installed step is undone first.
            Steps.Reverse();
        }

        private void StartWorkTask()
        {
            // A fresh source for each run; CancelCommand cancels whichever source is current.
            CancellationTokenSource = new CancellationTokenSource();
            var ct = CancellationTokenSource.Token;

            InstallationTask = Task.Run(async () =>
            {
                // Because the same token is also passed to Task.Run, a cancel before the task
                // starts keeps this delegate from running at all. A cancel just after it starts
                // throws here, before any state changes.
                ct.ThrowIfCancellationRequested();

                // Clears results from an earlier run so a repeated run starts with every step at
                // NotExecuted.
                if (Steps.Any(x => x.Uninstall.InstallationResult != InstallationResult.NotExecuted))
                {
                    Steps.ForEach(x =>
                        {
                            x.Uninstall.InstallationResult = InstallationResult.NotExecuted;
                        }
                    );
                }

                logger.LogInformation("Installation has begun");
                // This is set from the worker task. CancelCommand's condition observes it on the
                // main thread, so this is what enables cancelling.
                InstallationState = InstallationResult.Running;

                // One runner is shared by all steps and is given the definition's Config
                // dictionary.
                var commandRunner = new CommandRunner(LoggerFactory, InstallDefinition.Config);

                logger.LogDebug($"Commands to run: {Steps.Count}");

                foreach (var step in Steps)
                {
                    // Cancellation is only checked between steps. The step that was due next is
                    // marked Fail, so the run ends as Fail.
                    if (ct.IsCancellationRequested)
                    {
                        step.Uninstall.InstallationResult = InstallationResult.Fail;
                        break;
                    }

                    try
                    {
                        step.Uninstall.InstallationResult = InstallationResult.Running;
                        logger.LogDebug("Running " + step.Uninstall.Name);
                        // Powershell steps hand the whole definition to the runner, while Cmd
                        // steps pass only the script file and the arguments.
                        switch (step.Uninstall.Runner)
                        {
                            case Runners.Powershell:
                                var powershellResult = await commandRunner.RunCommand(workingDirectory, step.Uninstall);
                                step.Uninstall.InstallationResult = powershellResult == ExecutionResult.Success
                                    ? InstallationResult.Success
                                    : InstallationResult.Fail;
                                break;
                            case Runners.Cmd:
                                var cmdResult = await commandRunner.RunCmdAsync(workingDirectory,
                                    step.Uninstall.ScriptFile, step.Uninstall.Arguments);
                                step.Uninstall.InstallationResult = cmdResult == ExecutionResult.Success
                                    ? InstallationResult.Success
                                    : InstallationResult.Fail;
                                break;
                            default:
                                // Runner only returns Cmd or Powershell, so this branch is never
                                // reached; if it were, the general catch below would mark the step
                                // Fail.
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation thrown while the step is still Running counts as a
                        // failure, and it is not logged.
                        if (step.Uninstall.InstallationResult == InstallationResult.Running)
                        {
                            step.Uninstall.InstallationResult = InstallationResult.Fail;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other error is logged and fails only this step; the loop then moves
                        // on to the next one.
                        logger.LogError(e, "Error while running " + step.Uninstall.Name);
                        step.Uninstall.InstallationResult = InstallationResult.Fail;
                    }
                }

                // A single Fail makes the whole run Fail, and that includes a step marked Fail on
                // cancellation. Steps never reached stay NotExecuted and don't count. Example:
                // results Success, Fail and NotExecuted give Fail.
                InstallationState = Steps.Any(x => x.Uninstall.InstallationResult == InstallationResult.Fail)
                    ? InstallationResult.Fail
                    : InstallationResult.Success;
            }, CancellationTokenSource.Token);
        }
    }
}
