using System.Data;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network
{
    /// <summary>
    /// Provide functionalities for sending and receiving data from SQL database.
    /// </summary>
    public interface IMySqlDataLink
    {
        /// <summary>
        /// Applies to queries run after this call, so set it before ExecuteQuery.
        /// </summary>
        void SetCommandType(CommandType CommandType);
        DataTable ExecuteQuery(string strQuery);
    }
}
