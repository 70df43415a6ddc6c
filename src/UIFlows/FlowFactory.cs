using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.ViewModels;
using Dormerio.Views;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Dormerio.UIFlows
{
    /// <summary>
    /// Builds flow description and state machine of installation process based on launch action, detection state and installation state.
    /// </summary>
    public class FlowFactory
    {
        /// <summary>
        /// Calculates the installation flow based on launch action, detection state and installation state. The selected installation flow will be returned
        /// as <see cref="IInstallationFlow" />.
        /// </summary>
        /// <param name="detectionState">Result of detection.</param>
        /// <param name="installationState">State of an installation.</param>
        /// <param name="action">Action that starts Dormerio setup.</param>
        /// <param name="canUpgrade">Do upgrade if exist earlier dormerio installation</param>
        /// <param name="recordMode">so to get installation data, no install to break anyway</param>
        public static IInstallationFlow CalcInstallationFlow(DetectionState detectionState, InstallationState installationState, LaunchAction? action, bool canUpgrade, bool recordMode)
        {
            // Layout mode
            if (action.HasValue && action.Value == LaunchAction.Layout)
            {
                // Layout is checked before detection state, so it wins in every state.
                return new LayoutFlow();
            }

            // Normal installation
            if (detectionState == DetectionState.Absent)
            {
                // canUpgrade only matters when nothing is detected. recordMode takes precedence
                // over it.
                return recordMode
                    ? new SettingsSetupFlow()
                    : canUpgrade ? new UpgradeInstallationFlow() : new NewInstallationFlow();
            }
            else if (detectionState == DetectionState.Present)
            {
                // Normal "installed"-Mode
                return recordMode
                    ? new SettingsSetupFlow()
                    : action switch
                {
                    LaunchAction.Uninstall => new ModifyInstallationFlow(FlowDescription.Uninstall),
                    LaunchAction.Modify => new ModifyInstallationFlow(FlowDescription.Modify),
                    LaunchAction.Repair => new ModifyInstallationFlow(FlowDescription.Repair),
                    _ => new ModifyInstallationFlow(FlowDescription.Modify),
                };
            }
            else if (detectionState == DetectionState.Resume)
            {
                // recordMode is not consulted for Resume. Only Uninstall differs from resuming.
                switch (action)
                {
                    case LaunchAction.Uninstall:
                        return new ModifyInstallationFlow(FlowDescription.Uninstall);

                    default:
                        return new ModifyInstallationFlow(FlowDescription.Resume);
                }
            }
            else if (detectionState == DetectionState.Newer || detectionState == DetectionState.Downgrade)
            {
                return recordMode ? new SettingsSetupFlow() : new UpdateInstallationFlow();
            }

            // Any other detection state yields null, which callers must handle.
            return null;
        }
    }
}
