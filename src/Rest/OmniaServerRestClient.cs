/*
 * Posts an alarm collection as JSON to the REST server under one asset's path, which is chosen by
 * asset type. A new HttpClient is made for each call. A status outside the success range raises an
 * exception, so the caller sees transport failures and rejected posts alike as exceptions.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest.Model;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest
{
    public class OmniaServerRestClient : IOmniaServerRestClient
    {
        private IOmniaServerRestClientConfig omniaServerRestClientConfig;
        public OmniaServerRestClient(IOmniaServerRestClientConfig omniaServerRestClientConfig)
        {
            this.omniaServerRestClientConfig = omniaServerRestClientConfig;
        }

        public async Task PostAlarmAsync(AlarmCollection alarm, string assetGuid,AssetType assetType)
        {
            // Every asset type other than LprUnit is posted under "detectionunits".
            string assetPath = "detectionunits";
            if (assetType == AssetType.LprUnit)
            {
                assetPath = "lprunits";
            }
            try
            {
                using (var client = new HttpClient())
                {
                    // The endpoint, the asset path and a slash are joined with no separator
                    // checks. E.g. an endpoint ending in "api/" gives "api/lprunits/" as the base.
                    client.BaseAddress = new Uri(this.omniaServerRestClientConfig.OmniaRestEndpoint + assetPath + "/");
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Newtonsoft writes the property names as declared, e.g. "GUID" and
                    // "AlarmParameters".
                    var content = new StringContent(JsonConvert.SerializeObject(alarm), Encoding.UTF8, "application/json");
                    // The relative path has no leading slash, so it is appended under the base
                    // address, giving ".../lprunits/{guid}/alarms?token={Token}".
                    HttpResponseMessage response = await client.PostAsync(assetGuid + "/alarms?token=" + Uri.EscapeDataString(this.omniaServerRestClientConfig.Token), content);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The message includes the status code, so a rejected post can be told
                        // apart from a transport error.
                        throw new Exception(
                            $"Unable to send diagnostic data. Status code: {response.StatusCode}, Content: {response.Content}");
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
