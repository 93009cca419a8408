namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    /// <summary>
    /// Base URL of the REST server that alarms are posted to.
    /// </summary>
    public interface IOmniaServerRestClientConfig
    {
        public string OmniaRestEndpoint { get; }
    }
}
