/*
 * Reads the API base URL and credentials from the app settings and gets a bearer token with a
 * password grant. It then sends authorised JSON POSTs that fetch a session's service login and
 * instance name, or that record a command log entry for a session. Each request that reaches the
 * network asks for a new token first. Lookups by session ID keep the last result in static fields,
 * so a repeated ID returns at once. Every response is parsed as JSON, so a body that is empty or
 * not JSON throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Configuration;

namespace TDSProxy
{
    class APIHelper
    {
        /// <summary>
        /// ctor
        /// </summary>
        public APIHelper()
        {

            this.APIUrl = ConfigurationManager.AppSettings["APIUrl"];
            this.APIUsername = ConfigurationManager.AppSettings["APIUsername"];
            this.APIPassword = ConfigurationManager.AppSettings["APIPassword"];

        }

        public string getToken()
        {
            // The token path is appended directly to APIUrl, so the setting must end with a slash.
            var client = new RestClient(APIUrl + "sellerixToken");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("grant_type", "password");
            request.AddParameter("username", APIUsername);
            request.AddParameter("password", APIPassword);
            var response = client.Execute(request);
            // A missing access_token field makes the indexer return null, which throws at
            // ToString.
            JObject json = JObject.Parse(response.Content);
            string token = json["access_token"].ToString();

            return token;
        }

        public static ServiceParams getServiceDetailsFromSessionID(string sessionID)
        {
            // The cache is used only when the last fetch fully completed and the ID matches; a
            // different ID always refetches.
            if (flag == 1 && sessionID == spSessionID)
            {
                return sp;
            }

            APIHelper obj = new APIHelper();
            string token = obj.getToken();
            // Clearing the flag before the call means a fetch that throws partway leaves the cache
            // invalid. For example, if A is cached and a lookup for B fails, the next call for A
            // goes to the network again.
            flag = 0;
            sp = new ServiceParams();

            var client = new RestClient(obj.APIUrl + "api/ServiceDetails/GetServiceDetailsFromSession");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "bearer " + token);

            // JsonConvert.ToString quotes and escapes the ID, so ab"c becomes "ab\"c" and the body
            // stays valid JSON.
            var body = @"{
	""ServiceSessionId"":" + JsonConvert.ToString(sessionID) + @"
}";
            request.AddParameter("application/json", body, ParameterType.RequestBody);
            var response = client.Execute(request);
            JObject json = JObject.Parse(response.Content);

            sp.Service_Username = json["Result"]["ServiceUsername"].ToString();
            sp.Service_Password = json["Result"]["ServicePassword"].ToString();
            sp.Service_Server_Name = json["Result"]["InstanceName"].ToString();

            // The flag and ID are set only after all three fields are filled, which marks sp as
            // complete for spSessionID.
            flag = 1;
            spSessionID = sessionID;

            return sp;

        }


        /// <summary>
        /// Log session commands to audit dashboard
        /// </summary>
        public string setSessionLog(string sessionID, string message)
        {
            string token = getToken();

            var client = new RestClient(APIUrl + "api/ServiceDetails/SetSessionCommandLog");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "bearer " + token);
            // CommandResponse is fixed text; the caller's message goes into CommandType, escaped
            // the same way as the session ID.
            var body = @"{""ServiceSessionId"":" + JsonConvert.ToString(sessionID) + @",""CommandResponse"":""Executed Successfully, logging for Database Packet Capturing"",""CommandType"":" + JsonConvert.ToString(message) + @"}";
            request.AddParameter("application/json", body, ParameterType.RequestBody);
            var response = client.Execute(request);
            JObject json = JObject.Parse(response.Content);
            string ID = json["Result"].ToString();
            return ID;
        }

        /// <summary>
        /// A value of 1 means sp holds a complete result for spSessionID; any other value forces a
        /// fetch.
        /// </summary>
        private static int flag = 0;
        private static ServiceParams sp;
        private static string spSessionID;
        private string APIUrl;
        private string APIUsername;
        private string APIPassword;

    }
}
