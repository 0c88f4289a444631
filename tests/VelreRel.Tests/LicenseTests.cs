/*
 * Covers the licensing layer behind the commands. It tests the licence window a command opens when
 * no licence is stored, and the form's code request to a local licence server. It also tests the
 * protected store of saved details, the rules TokenCodec applies to signed tokens, and how server
 * replies are explained and applied. Server starts LicenseServerStub and points the licensing code
 * at it through an environment variable. Private members are reached by reflection. Several tests
 * read and write the same ObnevanLicense.StoreFile.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using OBNEVAN.Licensing;
using VelreRel.Stubs;
using Xunit;
using WinForms = System.Windows.Forms;

namespace VelreRel.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Reads a private instance field by name to reach the form's controls; a name that is not
        /// a field declared on the object's own type makes GetValue throw.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>
        /// Starts the stub on a random port from 18000 to 19999 and sets VELREREL_LICENSE_SERVER to
        /// its address for the whole process; callers dispose the stub through using, but the
        /// variable stays set.
        /// </summary>
        static LicenseServerStub Server()
        {
            var s = new LicenseServerStub();
            s.Start(18000 + new Random().Next(2000));
            Environment.SetEnvironmentVariable("VELREREL_LICENSE_SERVER", s.BaseAddress);
            return s;
        }

        [Fact]
        public void WithoutALicenceACommandOpensTheLicenceWindowAndIsCancelled()
        {
            // Without the store file no licence is saved, so Execute, unlike ExecuteLicensed,
            // opens LicenseForm; ok: false closes it unconfirmed, and the command returns
            // Cancelled without running its own work.
            if (File.Exists(ObnevanLicense.StoreFile)) File.Delete(ObnevanLicense.StoreFile);
            using (Server())
            {
                var ui = TestHost.Open("{ 'activeView': 10, 'elements': [ { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan' } ] }");
                bool shown = false;
                TestHost.OnForm<LicenseForm>(f => shown = true, ok: false);
                string msg = "";
                Assert.Equal(Result.Cancelled, new HidePipesCommand().Execute(TestHost.Data(ui), ref msg, new ElementSet()));
                Assert.True(shown);
                Assert.Empty(StandIn.Dialogs);   // the command's own work never started
            }
        }

        [Fact]
        public void SendCodeShowsTheServersRefusal()
        {
            using (var server = Server())
            using (var f = new LicenseForm(false))
            {
                // PerformClick does nothing on a control that cannot be selected, so the form is
                // shown before the fields are filled; the stub refuses the code request, and its
                // RefusalMessage must reach the status label.
                f.Show();
                Field<WinForms.TextBox>(f, "_name").Text = "Ana Test";
                Field<WinForms.TextBox>(f, "_email").Text = "ana@example.com";
                Field<WinForms.CheckBox>(f, "_consent").Checked = true;
                Field<WinForms.Button>(f, "_send").PerformClick();
                Assert.Contains(LicenseServerStub.RefusalMessage, Field<WinForms.Label>(f, "_status").Text);
                Assert.Contains("/api/v1/auth/request-otp", string.Join(" ", server.Requests));
            }
        }

        [Fact]
        public void SavedDetailsRoundTripProtected()
        {
            var s = new ObnevanLicense.Saved { Email = "ana@example.com", Name = "Ana", Company = "Co", Secret = "s3cret-value", Token = "a.b", Status = "pending" };
            // Save must report true and Load must return all six fields unchanged, while the file
            // itself begins with the format tag and never holds the secret as plain text.
            Assert.True(ObnevanLicense.Save(s));
            var back = ObnevanLicense.Load();
            Assert.Equal(new[] { s.Email, s.Name, s.Company, s.Secret, s.Token, s.Status }, new[] { back.Email, back.Name, back.Company, back.Secret, back.Token, back.Status });
            string file = File.ReadAllText(ObnevanLicense.StoreFile);
            Assert.StartsWith("OBNEVAN-DPAPI-1", file);
            Assert.DoesNotContain("s3cret-value", file);
        }

        [Fact]
        public void TokenRules()
        {
            // The test makes its own 2048-bit key and checks with only its public part; each
            // variant below differs from the good token in one field, so that field alone decides
            // the state.
            using (var rsa = RSA.Create())
            {
                rsa.KeySize = 2048;
                var pub = rsa.ExportParameters(false);
                DateTime now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
                // make signs a token issued a day before now, due for refresh in 6 days, valid
                // offline for 30 days and expiring in 300; the change action edits fields before
                // signing.
                Func<Action<LicenseToken>, string> make = change =>
                {
                    var t = new LicenseToken { Email = "Ana@Example.com", LicenseId = "L1", Type = "yearly", DeviceHash = "dev", IssuedAt = now.AddDays(-1),
                        RefreshDue = now.AddDays(6), ValidUntil = now.AddDays(30), ExpiresAt = now.AddDays(300) };
                    change?.Invoke(t);
                    return TokenCodec.Sign(t, rsa);
                };
                LicenseToken lic;
                string good = make(null);
                Assert.Equal(LicenseState.Valid, TokenCodec.Check(good, pub, "dev", now, out lic));
                // Check hands back the email in lower case.
                Assert.Equal("ana@example.com", lic.Email);
                string[] parts = good.Split('.');
                // The payload part is decoded, "yearly" becomes "forever", and it is re-encoded
                // while the old signature part is kept, so the signature no longer matches.
                string tampered = TokenCodec.B64Url(System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(TokenCodec.FromB64Url(parts[0])).Replace("yearly", "forever"))) + "." + parts[1];
                Assert.Equal(LicenseState.Invalid, TokenCodec.Check(tampered, pub, "dev", now, out lic));
                Assert.Equal(LicenseState.WrongDevice, TokenCodec.Check(good, pub, "other", now, out lic));
                Assert.Equal(LicenseState.Expired, TokenCodec.Check(make(t => t.ExpiresAt = now.AddDays(-1)), pub, "dev", now, out lic));
                // ValidUntil equal to now already counts as offline too long, so a token is
                // offline-valid only while now is before ValidUntil.
                Assert.Equal(LicenseState.OfflineTooLong, TokenCodec.Check(make(t => t.ValidUntil = now), pub, "dev", now, out lic));
                Assert.Equal(LicenseState.NeedsRefresh, TokenCodec.Check(make(t => t.RefreshDue = now.AddMinutes(-1)), pub, "dev", now, out lic));
                // A clock more than ten minutes before the issue time: refresh; within ten minutes: valid.
                Assert.Equal(LicenseState.NeedsRefresh, TokenCodec.Check(make(t => t.IssuedAt = now.AddMinutes(11)), pub, "dev", now, out lic));
                Assert.Equal(LicenseState.Valid, TokenCodec.Check(make(t => t.IssuedAt = now.AddMinutes(9)), pub, "dev", now, out lic));

                // A token signed by any key but the product's is never accepted, whatever it says.
                var saved = new ObnevanLicense.Saved { Email = "ana@example.com", Token = make(t => { t.DeviceHash = ObnevanLicense.DeviceHash; t.IssuedAt = DateTime.UtcNow.AddDays(-1); t.RefreshDue = DateTime.UtcNow.AddDays(6); t.ValidUntil = DateTime.UtcNow.AddDays(30); }) };
                // The dates come from the real clock and the device hash from this PC, so only the
                // signature by the test's key can lead ObnevanLicense.Check to Invalid.
                Assert.Equal(LicenseState.Invalid, ObnevanLicense.Check(saved, out lic));
            }
        }

        /// <summary>
        /// Builds a Reply with a status code and, when given, error and message entries in its
        /// Body.
        /// </summary>
        static ObnevanLicense.Reply Reply(int http, string error = null, string message = null)
        {
            var r = new ObnevanLicense.Reply { Http = http };
            if (error != null) r.Body["error"] = error;
            if (message != null) r.Body["message"] = message;
            return r;
        }

        [Fact]
        public void ExplainAndApply()
        {
            // Explain prefers the server's message over its own text, puts attempts_left into the
            // wrong-code text, and for an unknown status such as 418 returns a generic line naming
            // the code.
            Assert.Equal("Please tick the consent box first.", ObnevanLicense.Explain(Reply(400, "consent_required")));
            Assert.Equal("Server words", ObnevanLicense.Explain(Reply(400, "consent_required", "Server words")));
            var wrong = Reply(400, "wrong_code"); wrong.Body["attempts_left"] = "2";
            Assert.Equal("Wrong code. Tries left: 2", ObnevanLicense.Explain(wrong));
            Assert.Equal("This PC must verify the email again.", ObnevanLicense.Explain(Reply(401)));
            Assert.Equal("Unexpected answer from the server (418).", ObnevanLicense.Explain(Reply(418)));

            // Apply is private and static, so it is called by reflection. A 503 leaves the secret,
            // token and status untouched. A 200 whose token fails verification keeps the old token
            // and returns an Error. A 401 clears all three and saves that, which Load confirms.
            var apply = typeof(ObnevanLicense).GetMethod("Apply", BindingFlags.Static | BindingFlags.NonPublic);
            var s = new ObnevanLicense.Saved { Email = "ana@example.com", Secret = "sec", Token = "tok", Status = "active" };
            apply.Invoke(null, new object[] { s, Reply(503) });
            Assert.Equal(new[] { "sec", "tok", "active" }, new[] { s.Secret, s.Token, s.Status });
            var bad = Reply(200); bad.Body["status"] = "active"; bad.Body["token"] = "forged.token";
            var r = (ObnevanLicense.Reply)apply.Invoke(null, new object[] { s, bad });
            Assert.Equal("tok", s.Token);
            Assert.Equal("The server answer could not be verified.", r.Error);
            apply.Invoke(null, new object[] { s, Reply(401) });
            Assert.Equal(new[] { "", "", "" }, new[] { s.Secret, s.Token, s.Status });
            Assert.Equal("", ObnevanLicense.Load().Secret);
        }
    }
}
