using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace GetShaamToken.Tests
{
    // Each test runs the program as its caller does: the stand-in API on a free port, the sample
    // settings in the registry, then GetShaamToken.exe under mono. The tests share the registry,
    // so they stand in one class, which xunit runs one test at a time.
    public class ProgramTests : IDisposable
    {
        const string Keys = @"Software\Norvarix\Kalut-Kfula\";
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly Process api;
        readonly string url;

        public ProgramTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            var sample = Sample("getauthcode");
            api = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, "ShaamApi.exe")}\" {url} {sample["UserId"]} {sample["UserSecret"]} {Sample("getshaamtoken")["Refresh_token"]}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            api.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            api.Kill();
            api.WaitForExit();
        }

        static Dictionary<string, string> Sample(string key)
        {
            var values = new Dictionary<string, string>();
            // Each value element maps its name attribute to its text. If a name repeats, the last
            // one wins.
            foreach (var value in XDocument.Load(Path.Combine(Dir, "registry", "CurrentUser", "software", "norvarix", "kalut-kfula", key, "values.xml")).Root.Elements("value"))
                values[(string)value.Attribute("name")] = value.Value;
            return values;
        }

        static void Write(string key, Dictionary<string, string> values)
        {
            // Deleting the subkey tree first, with no error if it is absent, clears values an
            // earlier test left behind, such as a rotated Refresh_token.
            Registry.CurrentUser.DeleteSubKeyTree(Keys + key, false);
            using (var rk = Registry.CurrentUser.CreateSubKey(Keys + key))
                foreach (var value in values)
                    rk.SetValue(value.Key, value.Value);
        }

        void Settings(Dictionary<string, string> changes = null, string userSecret = null)
        {
            var settings = Sample("getshaamtoken");
            settings["OpenApiUrl"] = url;
            foreach (var change in changes ?? new Dictionary<string, string>())
                settings[change.Key] = change.Value;
            Write("GetShaamToken", settings);
            var auth = Sample("getauthcode");
            // A null userSecret keeps the sample secret. Any other value replaces it.
            auth["UserSecret"] = userSecret ?? auth["UserSecret"];
            Write("GetAuthCode", auth);
        }

        static int Run()
        {
            using (var program = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, "GetShaamToken.exe")}\"") { UseShellExecute = false }))
            {
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        static string Result(string name)
        {
            using (var rk = Registry.CurrentUser.OpenSubKey(Keys + "GetShaamToken"))
                return rk.GetValue(name).ToString();
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndInvoiceApproved()
        {
            Settings();
            Assert.Equal(9, Run());
            Assert.Equal("Comm error : OK", Result("HeshTokenCode"));
            Assert.Matches("^[0-9]{9}$", Result("HeshToken"));
            string refreshToken = Result("Refresh_token");
            Assert.NotEqual(Sample("getshaamtoken")["Refresh_token"], refreshToken);
            Assert.NotEqual("", Result("Access_token"));
            Assert.InRange((Convert.ToDateTime(Result("Expiered")) - DateTime.Now).TotalMinutes, 58, 61);

            long first = long.Parse(Result("HeshToken"));
            Assert.Equal(9, Run());
            Assert.Equal(refreshToken, Result("Refresh_token"));
            Assert.Equal(first + 1, long.Parse(Result("HeshToken")));
        }

        [Fact]
        public void InvoiceWhoseAmountsDoNotAddUpIsRejected()
        {
            // Changing PayAmount alone makes Payment_Amount differ from Amount_Before_Discount
            // less Discount, which is error 101.
            Settings(new Dictionary<string, string> { ["PayAmount"] = "901" });
            Assert.Equal(9, Run());
            Assert.Equal("Comm error : OK", Result("HeshTokenCode"));
            Assert.Equal("", Result("HeshToken"));
            Assert.Equal("Payment_Amount is not Amount_Before_Discount less Discount", Result("Message"));

            // A single error: no comma follows its text.
            using (var rk = Registry.CurrentUser.OpenSubKey(Keys + "GetShaamToken", true))
            {
                rk.SetValue("PayAmount", "900");
                // Restoring PayAmount clears error 101. Setting AmountWithVat then breaks
                // Payment_Amount plus VAT_Amount, which is error 102.
                rk.SetValue("AmountWithVat", "1063");
            }
            Assert.Equal(9, Run());
            Assert.Equal("Payment_Amount_Including_VAT is not Payment_Amount plus VAT_Amount", Result("Message"));
        }

        [Fact]
        public void RefusedCredentialsStopWithCode999()
        {
            // With a wrong secret the Basic header does not match, so the token service answers
            // 401 invalid_client.
            Settings(userSecret: "wrong-secret");
            Assert.Equal(255, Run());
            Assert.Equal("999", Result("HeshTokenCode"));
            Assert.Equal("Can't get token, check auth code", Result("Message"));
            Assert.Equal("", Result("Refresh_token"));
            Assert.Equal("", Result("Access_token"));

            // With a refresh token and the right secret back, the empty expiry saved above does not
            // stop the next run.
            Write("GetAuthCode", Sample("getauthcode"));
            using (var rk = Registry.CurrentUser.OpenSubKey(Keys + "GetShaamToken", true))
                rk.SetValue("Refresh_token", Sample("getshaamtoken")["Refresh_token"]);
            Assert.Equal(9, Run());
            Assert.Equal("Comm error : OK", Result("HeshTokenCode"));
        }

        [Fact]
        public void UnknownAccessTokenIsUnauthorized()
        {
            Settings(new Dictionary<string, string>
            {
                ["Access_token"] = "unknown-access-token",
                ["Expiered"] = DateTime.Now.AddHours(1).ToString(),
            });
            Assert.Equal(9, Run());
            Assert.Equal("Comm error : Unauthorized", Result("HeshTokenCode"));
            Assert.Equal("Bad request", Result("Message"));
            Assert.Equal("", Result("HeshToken"));
        }
    }
}
