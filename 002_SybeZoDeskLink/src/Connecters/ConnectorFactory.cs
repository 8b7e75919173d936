/*
 * Maps each value of SupportedConnectors to a new instance of the matching IConnector.
 */
using System;

using SybeZo.DeskLink.Data;

namespace SybeZo.DeskLink.Connecters
{
    /// <summary>
    /// Every call returns a fresh object, so the per-call fields a connector sets in Connect are
    /// never shared between two requests.
    /// </summary>
    class ConnectorFactory
    {
        /// <summary>
        /// The switch handles thirteen values. Any other value, such as a member added to the enum
        /// without a case here, throws an ArgumentException whose message names that value.
        /// </summary>
        public static IConnector Make(SupportedConnectors connectorType)
        {
            switch (connectorType)
            {
                case SupportedConnectors.CliniView: return new CliniViewConnector();
                case SupportedConnectors.DbsWin: return new DbsWinConnector();
                case SupportedConnectors.EasyNotesPro: return new EasyNotesProConnector();
                case SupportedConnectors.EzDentI: return new EzDentIConnector();
                case SupportedConnectors.LegacyInventEmr: return new LegacyInventEmrConnector();
                case SupportedConnectors.LegacyKodak: return new LegacyKodakConnector();
                case SupportedConnectors.LegacyVixWin: return new LegacyVixWinConnector();
                case SupportedConnectors.PatientGallery: return new PatientGalleryConnector();
                case SupportedConnectors.QuickVision: return new QuickVisionConnector();
                case SupportedConnectors.Romexis: return new RomexisConnector();
                case SupportedConnectors.Sidexis: return new SidexisConnector();
                case SupportedConnectors.Sopro: return new SoproConnector();
                case SupportedConnectors.VixWin: return new VixWinConnector();
                default: throw new ArgumentException(string.Format("Required {0}, which is not supported.", connectorType));
            }
        }
    }
}
