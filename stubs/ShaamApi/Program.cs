// A stand-in for the Israel Tax Authority's Open API, which can't be reached from here. It serves
// the two calls GetShaamToken makes: the token service (a plain sign-in stand-in that refreshes
// tokens for one client) and the invoice approval service, which checks the invoice's amounts and
// hands out its own 9-digit approval numbers. Its state is kept in memory.
// Usage: ShaamApi.exe <listen prefix> <client id> <client secret> <refresh token>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

internal class Program
{
    static string ClientId, ClientSecret, RefreshToken;
    static Dictionary<string, DateTime> AccessTokens = new Dictionary<string, DateTime>();
    static int LastConfirmation = 100000000;

    static void Main(string[] args)
    {
        ClientId = args[1];
        ClientSecret = args[2];
        RefreshToken = args[3];
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("ShaamApi stand-in listening on " + args[0]);
        while (true)
        {
            var context = listener.GetContext();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            int status = 404;
            object answer = new { error = "not_found" };
            if (context.Request.HttpMethod == "POST" && path.EndsWith("/longtimetoken/oauth2/token"))
                status = Token(context.Request, body, out answer);
            else if (context.Request.HttpMethod == "POST" && path.EndsWith("/Invoices/v1/Approval"))
                status = Approval(context.Request, body, out answer);
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    static int Token(HttpListenerRequest request, string body, out object answer)
    {
        var form = new Dictionary<string, string>();
        foreach (string pair in body.Split('&'))
        {
            string[] parts = pair.Split(new[] { '=' }, 2);
            form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
        }
        string basic = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(ClientId + ":" + ClientSecret));
        if (request.Headers["Authorization"] != basic)
        {
            answer = new { error = "invalid_client" };
            return 401;
        }
        if (!form.TryGetValue("grant_type", out string grantType) || grantType != "refresh_token"
            || !form.TryGetValue("refresh_token", out string refreshToken) || refreshToken != RefreshToken)
        {
            answer = new { error = "invalid_grant" };
            return 400;
        }
        // The refresh token is spent: only the new one is accepted from now on.
        string accessToken = Guid.NewGuid().ToString("N");
        RefreshToken = Guid.NewGuid().ToString("N");
        AccessTokens[accessToken] = DateTime.UtcNow.AddSeconds(3600);
        answer = new { access_token = accessToken, expires_in = 3600, refresh_token = RefreshToken, refresh_token_expires_in = 31536000 };
        return 200;
    }

    static int Approval(HttpListenerRequest request, string body, out object answer)
    {
        string authorization = request.Headers["Authorization"] ?? "";
        string token = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
        if (request.Headers["X-IBM-Client-Id"] != ClientId
            || !AccessTokens.TryGetValue(token, out DateTime expires) || expires < DateTime.UtcNow)
        {
            answer = new { error = "unauthorized" };
            return 401;
        }
        JsonElement invoice = JsonDocument.Parse(body).RootElement;
        decimal beforeDiscount = invoice.GetProperty("Amount_Before_Discount").GetDecimal();
        decimal discount = invoice.GetProperty("Discount").GetDecimal();
        decimal payment = invoice.GetProperty("Payment_Amount").GetDecimal();
        decimal vat = invoice.GetProperty("VAT_Amount").GetDecimal();
        decimal withVat = invoice.GetProperty("Payment_Amount_Including_VAT").GetDecimal();
        // Each text has no comma, as the client reads a text up to the next comma or closing brace.
        var errors = new List<object>();
        if (payment != beforeDiscount - discount)
            errors.Add(new { code = "101", message = "Payment_Amount is not Amount_Before_Discount less Discount" });
        if (withVat != payment + vat)
            errors.Add(new { code = "102", message = "Payment_Amount_Including_VAT is not Payment_Amount plus VAT_Amount" });
        if (errors.Count > 0)
            answer = new { Status = 200, Message = new { errors }, Confirmation_Number = 0 };
        else
            answer = new { Status = 200, Message = "Approved", Confirmation_Number = ++LastConfirmation };
        return 200;
    }
}
