/*
 * Tracks the engine's overall apply percentage for the UI and, when the command line set the pipe
 * variable, echoes each value to that named pipe. The constructor opens the pipe before
 * subscribing to Progress, so every progress event can write to it; InstallationViewModel's
 * ApplyComplete writes the final line and closes the pipe. Each progress callback also answers the
 * engine, turning a cancel in the root view model into Result.Cancel.
 */
namespace Dormerio.ViewModels
{
    using Dormerio.Helper;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Microsoft.Tools.WindowsInstallerXml.UX;

    /// <summary>
    /// The apply progress, also written to the pipe of a patch installer that started this setup.
    /// </summary>
    public class ProgressViewModel : PropertyNotifyBase
    {
        /// <summary>The engine variable, set on the command line, that names the patch installer's pipe.</summary>
        public const string PipeVariable = "PatchInstallerPipe";

        private readonly RootViewModel rootViewModel;
        private int progress;

        public ProgressViewModel(RootViewModel rootViewModel)
        {
            this.rootViewModel = rootViewModel;
            var engineModel = ServiceProvider.EngineModel;
            if (engineModel.Engine.StringVariables.Contains(PipeVariable))
            {
                this.PipePatchInstaller = new NamedPipe(engineModel.Engine.StringVariables[PipeVariable]);
            }

            engineModel.Bootstrapper.Progress += this.HandleProgress;
        }

        public NamedPipe PipePatchInstaller { get; }

        public bool WriteToPipe => this.PipePatchInstaller != null;

        public int Progress
        {
            get => this.progress;
            set
            {
                this.progress = value;
                this.OnPropertyChanged(nameof(this.Progress));
            }
        }

        private void HandleProgress(object sender, ProgressEventArgs e)
        {
            this.Progress = e.OverallPercentage;
            if (this.WriteToPipe)
            {
                this.PipePatchInstaller.WriteLine(e.OverallPercentage.ToString());
            }

            // The engine asks at each progress event whether to go on, so a cancel takes effect at
            // the next one.
            e.Result = this.rootViewModel.Canceled ? Result.Cancel : Result.Ok;
        }
    }
}
