namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks
{
    /// <summary>
    /// The integer State column of rtms_live_view.
    /// </summary>
    public enum RTMSState
    {
        NOINFO = 0,
        ON = 1,
        OFF = 2
    }
}
