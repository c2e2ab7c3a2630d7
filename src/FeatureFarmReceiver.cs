using System.Runtime.InteropServices;
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;
using log4net;
using log4net.Config;

namespace CKEditorForSharePoint
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("8270ef6a-cf90-4c1b-8846-b171f87a93f2")]
    public class FeatureFarmReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Records the activation date under a fixed id when the farm feature activates; any
        /// exception is swallowed, so activation never fails because of it.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SecurityUtilities su = new SecurityUtilities();
                // The id is a literal and has to match wherever the activation date is read back.
                su.SaveActivationDate(new Guid("{618D6E1E-1AD5-47b1-AE7B-9CA322425174}"));
            }
            catch { }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
