namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    /// <summary>
    /// Base URL of the REST server that alarms are posted to, and the access token it expects.
    /// </summary>
    public interface IOmniaServerRestClientConfig
    {
        public string OmniaRestEndpoint { get; }
        public string Token { get; }
    }
}
