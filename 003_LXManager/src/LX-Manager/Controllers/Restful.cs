/*
 * Wraps a RestSharp client bound to one host for three synchronous calls: a GET login that puts
 * the credentials and kiosk id in the URL path and deserializes the reply, and two JSON POSTs for
 * transactions and device events with the token appended to the path. The POSTs do not parse the
 * response body; they return the HTTP status code with the serialized response headers as the
 * message.
 */
using OBMENEX.LX_Manager.Enums;
using OBMENEX.LX_Manager.Models.Schemas;
using RestSharp;
using OBMENEX.Utils;
using Method = RestSharp.Method;

namespace OBMENEX.LX_Manager.Controllers
{
    internal class Restful
    {
        private readonly RestClient restClient;

        internal Restful(string host)
        {
            restClient = new RestClient(host);
        }

        internal Models.Schemas.LoginResponse SolutionLogin(string username, string password, long kioskId)
        {
            RestRequest  restRequest  = new RestRequest("/v1/auth/{username}/{password}/{kioskId}", Method.GET);
            // Each AddUrlSegment name must match a braced placeholder in the resource template
            // above.
            restRequest.AddUrlSegment("username", username).AddUrlSegment("password", password).AddUrlSegment("kioskId", kioskId);
            IRestResponse restResponse = restClient.Execute(restRequest);

            // The status code is not checked, so whatever body arrives is handed to the
            // deserializer.
            Models.Schemas.LoginResponse response = OBMENEX.Utils.Extensions.Deserialize<Models.Schemas.LoginResponse>(restResponse.Content);
            
            return response;
        }

        internal Models.Status MoneyPostTransaction(PostTransactionRequest data, string token)
        {
            RestRequest restRequest = new RestRequest("/v1/transaction/" + token, Method.POST);
            restRequest.AddHeader("content-type", "application/json");
            // The serialized model is sent as the raw request body, with its JSON content type set
            // by the header above.
            restRequest.AddParameter("application/json", data.Serialize(), ParameterType.RequestBody);

            IRestResponse   restResponse    = restClient.Execute(restRequest);
            Models.Status   status          = new Models.Status()
            {
                Code    = restResponse.StatusCode,
                Message = restResponse.Headers.Serialize()
            };
                                 
            return status;
        }

        internal Models.Status DevicePostEvent(PostEventRequest data, string token)
        {
            RestRequest restRequest = new RestRequest("/v1/event/" + token, Method.POST);
            restRequest.AddHeader("content-type", "application/json");
            restRequest.AddParameter("application/json", data.Serialize(), ParameterType.RequestBody);

            IRestResponse   restResponse    = restClient.Execute(restRequest);
            Models.Status   status          = new Models.Status()
            {
                Code    = restResponse.StatusCode,
                Message = restResponse.Headers.Serialize()
            };

            return status;
        }
    }
}
