/*
 * Read-only MySQL connection settings that MySqlDataLink reads in its constructor.
 */
namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config
{
    public interface IMySqlClientConfig

    {
        public string Server { get; }
        public string Username { get; }
        public string Password { get; }
        public string DatabaseName { get; }
    }
}
