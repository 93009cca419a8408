/*
 * Holds the settings bound from the "TaskAssetAlignment" section: an Enabled flag and
 * TimerOptions. It also carries a detection unit parameter id, an RTMS system UID, detection unit
 * and detector type strings, and the names of a request queue and a response queue.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    [ConfigSection("TaskAssetAlignment")]
    public class TaskAssetAlignmentConfig : ITaskAssetAlignmentConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }

        public int DetectionUnitParameterId { get; set; }

        public string RtmsSystemUID { get; set; }

        public string DetectionUnitType { get; set; }

        public string AssetAlignmentQueue { get; set; }

        public string AssetAlignmentResponseQueue { get; set; }

        public string DetectorType { get; set; }

        
    }
}
