/*
 * Loads settings, tokens and one invoice from the GetShaamToken registry key and holds them as the
 * state shared by the token and approval calls. The constructor reads every value, builds the
 * invoice as nested dictionaries and serializes it to Inv_json, which becomes the approval request
 * body. GetToken may then overwrite the four token fields. SaveResult writes them back with the
 * approval result, so it runs last.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Win32;

namespace GetShaamToken
{
    internal class Globals
    {
        /// <summary>
        /// Keys are the JSON field names of the approval request; values keep their CLR types so
        /// numbers serialize unquoted.
        /// </summary>
        public Dictionary<string, object> Invoice = new Dictionary<string, object>();
        /// <summary>
        /// TaxGovClientSecret is read here but never used in the shown code.
        /// </summary>
        public string ShaamTokenEndpoint, TaxOpenAPIUrl, ShaamRedirectUrl, TaxGovClientId, TaxGovClientSecret, ApproveEndpoint, Inv_json;
        public string RefToken, Token, Expr, RefExpr;
        public Globals()
        {
            
            RegistryKey rk = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            // The subkey is opened writable; every value read below must exist, since GetValue
            // returns null for a missing name and the following ToString then throws.
            rk = rk.OpenSubKey(@"Software\Norvarix\Kalut-Kfula\GetShaamToken", true);
            TaxGovClientId = rk.GetValue("UserId").ToString();
            TaxGovClientSecret = rk.GetValue("UserSecret").ToString();
            ShaamTokenEndpoint = rk.GetValue("TokenEndPoint").ToString();
            TaxOpenAPIUrl = rk.GetValue("OpenApiUrl").ToString();
            ShaamRedirectUrl = rk.GetValue("redirectUrl").ToString();
            RefToken = rk.GetValue("Refresh_token").ToString();
            Token = rk.GetValue("Access_token").ToString();
            // Expr is the access-token expiry as date text; Program refreshes when it is empty or
            // within a minute of now.
            Expr = rk.GetValue("Expiered").ToString();
            RefExpr = rk.GetValue("Ref_Expiered").ToString();

            ApproveEndpoint = rk.GetValue("ApprovalEndPoing").ToString();
            Invoice.Add("Invoice_ID", rk.GetValue("InvoiceId").ToString());
            // Numeric settings are stored as strings and parsed with Convert.ToInt32, which throws
            // on non-numeric text or values beyond the int range.
            Invoice.Add("Invoice_Type", Convert.ToInt32(rk.GetValue("InvoiceType").ToString()));
            Invoice.Add("Vat_Number", Convert.ToInt32(rk.GetValue("VatNo").ToString()));
            Invoice.Add("Union_Vat_Number", Convert.ToInt32(rk.GetValue("UnionVat").ToString()));
            Invoice.Add("Invoice_Reference_Number", rk.GetValue("InvoiceNum").ToString());
            Invoice.Add("Customer_VAT_Number", Convert.ToInt32(rk.GetValue("CustOsek").ToString()));
            Invoice.Add("Customer_Name", "לקוח");
            Invoice.Add("Invoice_Date", rk.GetValue("InvoiceDate").ToString());
            Invoice.Add("Invoice_Issuance_Date", rk.GetValue("IsueDate").ToString());
            Invoice.Add("Branch_ID", "");
            Invoice.Add("Accounting_Software_Number", Convert.ToInt32(rk.GetValue("SoftwareNum").ToString()));
            Invoice.Add("Client_Software_Key", rk.GetValue("clientAcnt").ToString());
            // Amounts are parsed with the current culture, so "118.50" reads as 118.50 only where
            // '.' is the decimal separator.
            Invoice.Add("Amount_Before_Discount", Convert.ToDecimal(rk.GetValue("BefDiscount").ToString()));
            Invoice.Add("Discount", Convert.ToDecimal(rk.GetValue("Discount").ToString()));
            Invoice.Add("Payment_Amount", Convert.ToDecimal(rk.GetValue("PayAmount").ToString()));
            Invoice.Add("VAT_Amount", Convert.ToDecimal(rk.GetValue("VatAmount").ToString()));
            Invoice.Add("Payment_Amount_Including_VAT", Convert.ToDecimal(rk.GetValue("AmountWithVat").ToString()));
            Invoice.Add("Invoice_Note", "");
            Invoice.Add("Action", 1);
            Invoice.Add("Vehicle_License_Number", 1);
            Invoice.Add("Phone_Of_Driver", "0");
            Invoice.Add("Arrival_Date", rk.GetValue("IsueDate").ToString());
            Invoice.Add("Estimated_Arrival_Time","");
            Invoice.Add("Transition_Location",  1);
            Invoice.Add("Delivery_Address", "");
            Invoice.Add("Additional_Information", 1);
            List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();
            Dictionary<string, object> item;
            // The loop counts from 1 down to 1 and runs once, so Items holds a single placeholder
            // line with zero amounts.
            for (var idx = 1; idx > 0; idx--)
            {
                item = new Dictionary<string, object>();
                item.Add("Index", 1);
                item.Add("Catalog_ID", "");
                item.Add("Category", 1);
                item.Add("Description", "");
                item.Add("Measure_Unit_Description", "");
                item.Add("Quantity", 1);
                item.Add("Price_Per_Unit", 0);
                item.Add("Discount", 0);
                item.Add("Total_Amount", 0);
                item.Add("VAT_Rate", 0);
                item.Add("VAT_Amount", 0);
                Items.Add(item);
            }
            Invoice.Add("Items", Items);
            rk.Close();
            Inv_json = JsonSerializer.Serialize(Invoice);

            rk.Close();
        }
        
        /// <summary>
        /// Called with code "999" when no token could be got, otherwise with the approval status
        /// text; all values, including the refreshed tokens, are stored as registry strings.
        /// </summary>
        public void SaveResult(string code, string ApproveCode, string message)
        {
            var writeRk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey(@"Software\Norvarix\Kalut-Kfula\GetShaamToken", true);
            writeRk.SetValue("HeshToken", ApproveCode);
            writeRk.SetValue("Message", message);
            writeRk.SetValue("HeshTokenCode", code);
            writeRk.SetValue("Refresh_token", RefToken);
            writeRk.SetValue("Access_token", Token);
            writeRk.SetValue("Expiered", Expr);
            writeRk.SetValue("Ref_Expiered", RefExpr);
            writeRk.Close();

        }
    }
}
