/*
 * Holds the settings bound from the "MySqlClientConfig" section. MySqlDataLink builds its
 * connection string from the server, user, password and database name.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    [ConfigSection("MySqlClientConfig")]
    public class MySqlClientConfig : IMySqlClientConfig
    {
        public string Server { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DatabaseName { get; set; }
    }
}
