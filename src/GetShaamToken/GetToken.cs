/*
 * Renews the access token from the stored refresh token. GetTheToken reads client credentials from
 * the GetAuthCode registry key and posts a refresh_token grant with Basic auth. On a 200 reply it
 * fills the shared Globals token fields and stores the new refresh token in the GetShaamToken key.
 * Globals must be built first, since it supplies the URLs and the current refresh token.
 */
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using RestSharp;

namespace GetShaamToken
{
    internal class GetToken
    {
        private string TaxGovClientId;
        private string TaxGovClientSecret;
        public bool GetTheToken(Globals glb)
        {

            // Credentials are read through the 32-bit view of the current user hive, from
            // GetAuthCode rather than from the id that Globals loaded.
            var rk = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry32);
            rk = rk.OpenSubKey(@"Software\Norvarix\Kalut-Kfula\GetAuthCode", true);
            TaxGovClientId = rk.GetValue("UserId").ToString();
            TaxGovClientSecret = rk.GetValue("UserSecret").ToString();
            rk.Close();

            // Encode credentials, prepare for GetToken operation
            var credentials = TaxGovClientId + ":" + TaxGovClientSecret;
            // These are the Basic auth credentials: base64 of "id:secret". For example, "a:b"
            // encodes to "YTpi". Any non-ASCII character becomes '?'.
            byte[] textBytes = Encoding.ASCII.GetBytes(credentials);
            var encodedString = Convert.ToBase64String(textBytes);

            // Call to GetToken
            var options = new RestClientOptions(glb.TaxOpenAPIUrl)
            {
                MaxTimeout = -1,
            };
            var client = new RestClient(options);
            var request = new RestRequest(glb.ShaamTokenEndpoint, Method.Post);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddHeader("Authorization", "Basic " + encodedString);
            // With encode set, these pairs go out as URL-encoded form fields of the POST body.
            request.AddParameter("mode", "cors",true);
            request.AddParameter("cache", "default", true);
            request.AddParameter("grant_type", "refresh_token", true);
            request.AddParameter("method", "POST", true);
            request.AddParameter("refresh_token", glb.RefToken, true);
            request.AddParameter("redirect_uri", glb.ShaamRedirectUrl, true);
            request.AddParameter("scope", "scope", true);

            RestResponse response = client.Execute(request);
            // All four token fields are cleared before the status check, so any non-200 reply
            // leaves RefToken empty, which Program treats as a failed refresh.
            glb.Token = "";
            glb.RefToken = "";
            glb.Expr = "";
            glb.RefExpr = "";
            // Call GetToken success, store the info in Globals.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                Resp resp = JsonSerializer.Deserialize<Resp>(response.Content);
                // The new refresh token is written to the registry at once; SaveResult later
                // writes it again with the other fields.
                RegistryKey writeRk = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey(@"Software\Norvarix\Kalut-Kfula\GetShaamToken", true);
                writeRk.SetValue("Refresh_token", resp.refresh_token);
                writeRk.Close();
                glb.Token = resp.access_token;
                glb.RefToken = resp.refresh_token;
                // Expiry is kept as local time text in the current culture, which Program parses
                // back; expires_in 3600 gives a time one hour from now, and Program refreshes once
                // less than a minute remains.
                glb.Expr = System.DateTime.Now.AddSeconds(resp.expires_in).ToString();
                glb.RefExpr = System.DateTime.Now.AddSeconds(resp.refresh_token_expires_in).ToString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Property names match the JSON keys exactly because the default deserializer is
        /// case-sensitive; a missing key leaves null or 0.
        /// </summary>
        private class Resp
        {
            public string access_token { get; set; }
            public long expires_in { get; set; }
            public string refresh_token { get; set; }
            public long refresh_token_expires_in { get; set; }
        }
    }
}
