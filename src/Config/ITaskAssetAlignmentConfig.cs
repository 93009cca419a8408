/*
 * Exposes read-only asset alignment task settings: an on/off switch, a timer, request and response
 * queue names, and detection identifiers.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    /// <summary>
    /// Defines AssetAlignment task configuration.
    /// </summary>
    public interface ITaskAssetAlignmentConfig
    {
        bool Enabled { get; }
        TimerOptions Timer { get; }
        string AssetAlignmentQueue { get; }
        string AssetAlignmentResponseQueue { get; }
        string DetectionUnitType { get; }
        string RtmsSystemUID { get; }
        /// <summary>
        /// A numeric identifier, unlike the other identifiers here, which are strings.
        /// </summary>
        int DetectionUnitParameterId { get; }
        string DetectorType { get; }
    }
}
