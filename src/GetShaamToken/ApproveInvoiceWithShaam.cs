using System.Net;
using System.Text.Json;
using RestSharp;

namespace GetShaamToken
{
    internal class ApproveInvoiceWithShaam
    {
        public string GetShaamInvoiceId(Globals glb, out string ApproveCode, out string message)
        {

            // A MaxTimeout of -1 removes the client timeout, so a service that never answers
            // leaves the process waiting.
            var options = new RestClientOptions(glb.TaxOpenAPIUrl)
            {
                MaxTimeout = -1,
            };
            var client = new RestClient(options);
            var request = new RestRequest(glb.ApproveEndpoint, Method.Post);

            request.AddHeader("Content-Type", "application/json");
            // The client id header carries the value read from the registry.
            request.AddHeader("X-IBM-Client-Id", glb.TaxGovClientId);
            request.AddHeader("Authorization", "Bearer " + glb.Token);
            request.AddHeader("refresh_token", glb.RefToken);
            request.AddHeader("accept", "application/json");
            request.AddParameter("application/json", glb.Inv_json, ParameterType.RequestBody);

            RestResponse response = client.Execute(request);
            // These defaults stay in place for any status other than 200, so the caller gets an
            // empty approval number and "Bad request".
            ApproveCode = "";
            message = "Bad request";
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // Recognize success response, deserialize the response and read the confirmation number.
                Resp resp = JsonSerializer.Deserialize<Resp>(response.Content);
                ApproveCode = resp.Confirmation_Number.ToString();
                // A confirmation number shorter than three characters counts as a rejection, and
                // the error texts are pulled out of Message.
                if (ApproveCode.Length < 3)
                {
                    ApproveCode = "";
                    message = "";
                    string[] strings = resp.Message.ToString().Split(new[] { "errors" }, System.StringSplitOptions.None);
                    for(int i=1; i<strings.Length; i++)
                    {
                        // The +10 skips past the word message plus the characters that follow it.
                        // The substring then runs to the next comma or closing brace and drops one
                        // more character, the closing quote. A part with no message adds nothing.
                        int idx1 = strings[i].IndexOf("message")+10;
                        if (idx1 < 10)
                            continue;
                        int idx2 = strings[i].IndexOfAny(new[] { ',', '}' }, idx1);
                        message = message + strings[i].Substring(idx1, idx2-idx1-1);
                    }
                }
                else
                    message = resp.Message.ToString();
            }

            // Return the HTTP status of the request
            return $"Comm error : {response.StatusCode}";
        }

        /// <summary>
        /// With default System.Text.Json options, property names must match the JSON exactly,
        /// including case.
        /// </summary>
        private class Resp
        {
            public int Status { get; set; }
            public object Message { get; set; }
            public object Confirmation_Number { get; set; }
        }
    }
}
