/*
 * Edits two application settings, the Spotify cache directory and the control fade-out flag, as
 * one settings page. The constructor copies the values from Settings.Default, the page edits those
 * copies, and SaveAsync writes them back and saves them on a thread-pool task; Cancel leaves the
 * stored settings untouched. The page counts as valid only when the cache directory passes
 * IsCacheDirectoryValid.
 */
using Symerex.Desktop.Model;
using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Desktop.ViewModels {
    using Symerex.Desktop.Properties;
    public class ApplicationSettingsViewModel: SettingsContentViewModel {
        readonly MainModel mainModel;

        bool _DoFadeOutControlsOnMouseNotOver;
        public bool DoFadeOutControlsOnMouseNotOver {
            get { return _DoFadeOutControlsOnMouseNotOver; }
            set { SetProperty(ref _DoFadeOutControlsOnMouseNotOver, value); }
        }

        /// <summary>
        /// Null or whitespace fails at once. Otherwise environment variables are expanded first, so
        /// "%TEMP%\cache" is checked as its expanded path. A path that GetFullPath rejects with
        /// ArgumentException fails before App.CanWriteTo is tried.
        /// </summary>
        public bool IsCacheDirectoryValid {
            get {
                string dir = SpotifyCacheDirectory;
                if (string.IsNullOrWhiteSpace(dir)) {
                    return false;
                } else {
                    dir = Environment.ExpandEnvironmentVariables(dir);
                    bool isPath;
                    try {
                        Path.GetFullPath(dir);
                        isPath = true;
                    } catch (ArgumentException) {
                        isPath = false;
                    }

                    return isPath && App.CanWriteTo(dir);
                }
            }
        }
        public override bool IsValid => IsCacheDirectoryValid;


        string _SpotifyCacheDirectory;
        public string SpotifyCacheDirectory {
            get { return _SpotifyCacheDirectory; }
            set { SetProperty(ref _SpotifyCacheDirectory, value); }
        }

        /// <summary>
        /// Starts from the values currently saved in the settings.
        /// </summary>
        public ApplicationSettingsViewModel(MainModel mainModel) {
            Contract.Requires<ArgumentNullException>(mainModel != null);

            this.mainModel = mainModel;
            // The constructor and SaveAsync both lock Settings.Default, so a load here never
            // interleaves with a save from SaveAsync.
            lock (Settings.Default) {
                SpotifyCacheDirectory = Settings.Default.SpotifyCacheDirectory;
                DoFadeOutControlsOnMouseNotOver = Settings.Default.DoFadeOutControlsOnMouseOver;
            }
        }

        public override void Cancel() { }

        public override Task SaveAsync(CancellationToken token) => Task.Run(() => {
            // A token that is already cancelled stops the save before any setting is changed.
            token.ThrowIfCancellationRequested();

            lock (Settings.Default) {
                Settings.Default.SpotifyCacheDirectory = SpotifyCacheDirectory;
                Settings.Default.DoFadeOutControlsOnMouseOver = DoFadeOutControlsOnMouseNotOver;
                Settings.Default.Save();
            }
        }, token);

        [ContractInvariantMethod, DebuggerStepThrough]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
        }
    }
}
