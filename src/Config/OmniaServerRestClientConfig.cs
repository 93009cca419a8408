/*
 * Holds the settings bound from the "OmniaServerRestClientConfig" section. The endpoint is
 * concatenated directly with the path, so it must end in a slash.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    [ConfigSection("OmniaServerRestClientConfig")]
    public class OmniaServerRestClientConfig : IOmniaServerRestClientConfig
    {
        public string OmniaRestEndpoint { get; set; }
        public string Token { get; set; }
    }
}
