/*
 * One named value attached to an alarm, with an integer ProgressId.
 */
namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest.Model
{
    public class AlarmParameter
    {
        public string Parameter { get; set; }
        public string Value { get; set; }
        public int ProgressId { get; set; }
    }
}
