/*
 * Holds one script step as read from JSON, together with a run-time result. The result is left out
 * of serialization and raises change notifications, so bound views update as a run progresses. The
 * runner kind is derived from the RunnerType text each time it is read.
 */
using Newtonsoft.Json;
using ReactiveUI;
using RenbeLor.KioskInstaller.Constants;

namespace RenbeLor.KioskInstaller.Models
{
    public class InstallationStepDefinition : ReactiveObject
    {
        private InstallationResult installationResult;

        /// <summary>
        /// JsonIgnore keeps this run state out of the definition file.
        /// </summary>
        [JsonIgnore]
        public InstallationResult InstallationResult
        {
            get => installationResult;
            set => this.RaiseAndSetIfChanged(ref installationResult, value);
        }

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("scriptFile")]
        public string ScriptFile { get; set; }
        
        public Runners Runner
        {
            get
            {
                // Matched case-insensitively. "CMD" or "cmd" gives Cmd, and any other text,
                // including the empty default, falls through to Powershell.
                switch (RunnerType.ToLower())
                {
                    case "cmd":
                        return Runners.Cmd;
                    case "powershell":
                    default:
                        return Runners.Powershell;
                }
            }
        }

        [JsonProperty("runAs")]
        public RunAs RunAs { get; set; }
        
        [JsonProperty("runnerType")]
        public string RunnerType { get; set; } = "";
        [JsonProperty("arguments")]
        public string Arguments { get; set; } = "";
    }
}
