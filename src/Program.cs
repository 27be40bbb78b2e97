using GetShaamToken;
using System;

internal class Program
{
    static void Main(string[] args)
    {
        // Globals reads every setting and builds the invoice JSON in its constructor, so a missing
        // registry value stops the run before any request is sent.
        var globals = new Globals();

        // Code returned by api.gov.il
        string Code = "";

        // The code returned by api.gov.il, in case the invoice approved
        string ApproveCode = "";

        // Used to save the result and the message received from api.gov.il
        string message = "";


        // Check if the Token is close to expiration, or has no expiry after a failed refresh,
        // then there is a need to call GetToken.
        if (string.IsNullOrEmpty(globals.Expr) || (Convert.ToDateTime(globals.Expr) - DateTime.Now).TotalMinutes < 1)
        {
            GetToken token = new GetToken();
            // GetTheToken returns a bool value, if the token received from api.gov.il
            // If the token is expired, it will return false value.
            token.GetTheToken(globals);
        }

        // Check if after GetTheToken, the Globals.RefToken property is valid
        // In case the authorization code(3rd vhar in the Shaam request form) was expired
        // The Token will be empty. There is a need to get new authorization code.
        if (string.IsNullOrEmpty(globals.RefToken))
        {
            // A refresh token that is empty here means the refresh call failed. The code 999 tells
            // the caller to get a new authorization code.
            globals.SaveResult("999", "", "Can't get token, check auth code");
            Environment.Exit(-1);
        }

        ApproveInvoiceWithShaam approveInvoiceWithShaam = new ApproveInvoiceWithShaam();
        // The returned code always has the form "Comm error : <status>". A successful call gives
        // "Comm error : OK".
        Code = approveInvoiceWithShaam.GetShaamInvoiceId(globals, out ApproveCode, out message);
        globals.SaveResult(Code, ApproveCode, message);

        // The exit code is always 9, whatever the outcome. The caller has to read HeshTokenCode
        // and Message from the registry.
        Environment.Exit(9);
    }
}
