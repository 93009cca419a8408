using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest.Model;
using System;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest
{
    /// <summary>
    /// Allows communication with Omnia server REST API.
    /// </summary>
    public interface IOmniaServerRestClient
    {
        /// <summary>
        /// Post an alarm collection to Omnia server.
        /// </summary>
        /// <param name="alarm">Alarm collection</param>
        /// <param name="assetGuid">Guid of asset associated with alarm</param>
        /// <param name="assetType">Type of asset</param>
        /// <returns>Task</returns>
        Task PostAlarmAsync(AlarmCollection alarm, string assetGuid, AssetType assetType);
    }
}
