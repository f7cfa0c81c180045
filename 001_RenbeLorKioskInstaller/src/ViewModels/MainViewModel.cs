/*
 * Drives the wizard pages. It loads the installation definition from content, builds one install
 * view model and one uninstall view model over that same definition object, and keeps a page list
 * for each setup type. The first page reports the user's choice, which sets App.SetupType and
 * shows the first page of the matching list. The previous and next callbacks handed to every page
 * then move within whichever list the current SetupType selects. A failed installation can jump
 * straight to the uninstall pages and pass on the failed step.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using RenbeLor.KioskInstaller.Constants;
using RenbeLor.KioskInstaller.Models;
using RenbeLor.KioskInstaller.Pages;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;

namespace RenbeLor.KioskInstaller.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private string currentPage;
        private UserControl currentControl;

        private readonly UninstallViewModel uninstallViewModel;
        
        public string CurrentPage
        {
            get => currentPage;
            set => this.RaiseAndSetIfChanged(ref currentPage, value);
        }

        public UserControl CurrentControl
        {
            get => currentControl;
            set => this.RaiseAndSetIfChanged(ref currentControl, value);
        }

        public InstallDefinition InstallDefinition { get; private set; }

        /// <summary>
        /// Page lists keyed by setup type; the order within each list is the navigation order.
        /// </summary>
        private Dictionary<SetupTypes, List<UserControl>> userControls = new Dictionary<SetupTypes, List<UserControl>>(2);

        public MainViewModel() : base(typeof(MainViewModel))
        {
            userControls[SetupTypes.Install] = new List<UserControl>(5);
            userControls[SetupTypes.Uninstall] = new List<UserControl>(5);

            var installationUserControls = userControls[SetupTypes.Install];
            var uninstallationUserControls = userControls[SetupTypes.Uninstall];
            
            // If the definition file is missing, this tells the user and ends the program.
            InstallDefinition = LoadInstallationSteps();
            
            // StartUninstallation is passed as the install view model's uninstall callback, so the
            // install side can switch to the uninstall list and hand over the failed step.
            var installViewModel = new InstallViewModel(
                "content",
                InstallDefinition,
                StartUninstallation
            );
            
            // [0]
            installationUserControls.Add(
                new PasswordPage(
                    MoveToPrevPage,
                    () =>
                    {
                        // The install page is shown first and the run started after, so that page
                        // is already visible while the steps execute.
                        MoveToNextPage();
                        installViewModel.StartInstallation();
                    },
                    installViewModel
                )
            );
            
            // [1]
            installationUserControls.Add(
                new InstallPage(
                    MoveToPrevPage,
                    MoveToNextPage,
                    installViewModel
                )
            );
            
            // [2]
            installationUserControls.Add(
                new GoodbyePage(
                    MoveToPrevPage,
                    MoveToNextPage,
                    installViewModel
                )
            );

            // This view model shares the definition object with the install view model, so Config
            // changes made by the install, such as the password, are visible here too.
            uninstallViewModel = new UninstallViewModel(
                "content",
                InstallDefinition,
                null
            );
            
            // [0]
            uninstallationUserControls.Add(
                new UninstallPage(
                    MoveToPrevPage,
                    MoveToNextPage,
                    uninstallViewModel
                )
            );
            
            // [1]
            uninstallationUserControls.Add(
                new UninstallGoodbyePage(
                    MoveToPrevPage,
                    MoveToNextPage,
                    uninstallViewModel
                )
            );

            // FirstPage is in neither list, so page navigation only starts once
            // OnSetupTypeDecision has set SetupType.
            CurrentControl = new FirstPage(OnSetupTypeDecision);
        }

        private void OnSetupTypeDecision(SetupTypes type)
        {
            switch (type)
            {
                case SetupTypes.Install:
                    StartInstallation();
                    break;
                case SetupTypes.Uninstall:
                    StartUninstallation();
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        private InstallDefinition LoadInstallationSteps()
        {
            const string installationDefinitionFile = "content/installation-definition.json";
            var configurationFile = new FileInfo(installationDefinitionFile);
            if (!configurationFile.Exists)
            {
                MessageBox.Show($"Installation definition file: {installationDefinitionFile} does not exists");
                // Environment.Exit ends the process, so the constructor never receives the null
                // return.
                System.Environment.Exit(1);
                return null;
            }

            // MaxDepth = null removes Json.NET's nesting limit for this read.
            return JsonConvert.DeserializeObject<InstallDefinition>(
                File.ReadAllText(installationDefinitionFile),
                new JsonSerializerSettings
                {
                    MaxDepth = null
                }
            );
        }
        
        private void MoveToPrevPage()
        {
            var controls = userControls[App.This.SetupType];
            // FindIndex gives -1 when the shown control is not in the list, such as FirstPage.
            // Then index - 1 is -2, and the page does not change.
            var index = controls.FindIndex(x => x == CurrentControl);
            if (index - 1 >= 0)
            {
                CurrentControl = controls[index - 1];
            }
        }

        private void MoveToNextPage()
        {
            var controls = userControls[App.This.SetupType];
            var index = controls.FindIndex(x => x == CurrentControl);
            // From -1 (a page outside the list), this moves to index 0. On the last page, for
            // example index 2 of the three install pages, 3 < 3 fails and the page stays.
            if (index + 1 < controls.Count)
            {
                CurrentControl = controls[index + 1];
            }
        }
        
        public void StartInstallation()
        {
            // SetupType is set before the list lookup because both navigation methods read it.
            App.This.SetupType = SetupTypes.Install;
            CurrentControl = userControls[App.This.SetupType].First(); 
        }

        public void StartUninstallation(InstallationStep lastInstallationStep = null)
        {
            App.This.SetupType = SetupTypes.Uninstall;
            // This is set before StartUninstallation runs, so the view model sees which step
            // failed. It is null when uninstall is chosen from the first page.
            uninstallViewModel.LastInstallationStep = lastInstallationStep;
            CurrentControl = userControls[App.This.SetupType].First();
            uninstallViewModel.StartUninstallation();
        }
    }
}
