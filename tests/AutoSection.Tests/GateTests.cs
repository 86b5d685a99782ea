/*
 * Checks what stands between running the AutoSection command and its form: plug-in loading with
 * its toolbar file, the licence agreement and trial dialogs, and the LicenseManager calls to the
 * licence server. CommandGateTests answers each modal dialog through HeadlessEto.ModalHook, so a
 * test passes a callback that plays the user and then reads the command result, the dialogs shown,
 * the persisted settings and the server log. TrialStarted writes the settings that an earlier
 * acceptance and trial start would leave, so a test can jump to any day of the trial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI.Headless;
using Xunit;

namespace AutoSection.Tests
{
    public class PlugInLoadTests : HostTest
    {
        [Fact]
        public void LoadingOpensTheToolbarFileAndShowsItsGroupOnIdle()
        {
            // Last is used because opening the same path again replaces the earlier entry and
            // appends the new one at the end.
            var file = RhinoApp.ToolbarFiles.Last(f => f.Name == "AutoSection");
            Assert.Equal(1, file.GroupCount);
            // Groups open hidden, so a visible group shows that the plug-in switched it on after
            // loading.
            Assert.True(file.GetGroup(0).Visible);
            Assert.Contains("Toolbar group AutoSection shown", History);
        }

        [Fact]
        public void MissingToolbarFileIsReportedAndLoadingStillSucceeds()
        {
            string rui = Path.Combine(AppContext.BaseDirectory, "AutoSection.rui");
            // The file is renamed away and renamed back in finally, so later tests still find it
            // even if an assertion fails.
            File.Move(rui, rui + ".off");
            try
            {
                RhinoApp.ClearCommandHistoryWindow();
                Assert.NotNull(RhinoApp.LoadPlugIn(typeof(AutoSectionPlugin).Assembly));
                Assert.Contains("AutoSection Debug: RUI file not found at " + rui, History);
            }
            finally { File.Move(rui + ".off", rui); }
        }
    }

    public class CommandGateTests : HostTest
    {
        readonly List<Dialog> shown = new List<Dialog>();
        Rhino.PersistentSettings Settings => AutoSectionCommand.Instance.Settings;

        Result Run(Action<Dialog> user)
        {
            // Each dialog is recorded before the callback runs, so dialogs that the callback
            // closes are still counted.
            HeadlessEto.ModalHook = d => { shown.Add(d); user(d); };
            RhinoApp.RunScript("AutoSection", false);
            return RhinoApp.LastCommandResult;
        }

        /// <summary>
        /// Takes the first label that mentions "trial" or "remaining"; First throws if the dialog
        /// has no such label.
        /// </summary>
        static string Info(Dialog d) => d.Children.OfType<Label>().Select(l => l.Text).First(t => t.Contains("trial") || t.Contains("remaining"));

        /// <summary>A trial started the given days ago on this machine, agreement accepted.</summary>
        void TrialStarted(double daysAgo, bool registered = false)
        {
            Settings.SetBool("EulaAccepted", true);
            Settings.SetString("Trial_MachineId", LicenseManager.GetMachineId());
            // Round-trip "O" format; the install date is set daysAgo in the past and the last use
            // five minutes ago, so the clock looks consistent.
            Settings.SetString("Trial_InstallDate", DateTime.Now.AddDays(-daysAgo).ToString("O"));
            Settings.SetString("Trial_LastUsedDate", DateTime.Now.AddMinutes(-5).ToString("O"));
            Settings.SetBool("Trial_Registered", registered);
        }

        [Fact]
        public void FirstRunAcceptsAgreementStartsTrialAndOpensForm()
        {
            // Nullable so that a callback that never reaches the agreement dialog leaves null, and
            // Assert.False fails on null.
            bool? acceptEnabledBeforeTick = null;
            string trialText = null;
            var rc = Run(d =>
            {
                if (d is EulaDialog)
                {
                    acceptEnabledBeforeTick = Find<Button>(d, "Accept").Enabled;
                    // Accept starts disabled and is clicked only after the checkbox is ticked.
                    Find<CheckBox>(d).Checked = true;
                    Click(d, "Accept");
                }
                else { trialText = Info(d); Click(d, "Start Without Email"); }
            });

            Assert.Equal(Result.Success, rc);
            Assert.False(acceptEnabledBeforeTick);
            Assert.Contains("You have 7 day(s) remaining", trialText);
            Assert.True(OpenForm.Visible);
            Assert.Contains(OpenForm.Children.OfType<Label>(), l => l.Text == "7 days left in trial");
            Assert.Equal(LicenseManager.GetMachineId(), Settings.GetString("Trial_MachineId", ""));
            var eula = LicenseServer.WaitFor("POST /eula");
            Assert.Contains(LicenseManager.GetMachineId(), eula);

            // The settings survive a restart of the host: no agreement the next time.
            OpenForm.Close();
            // Reloading the plug-in stands for a host restart; the agreement must not be asked for
            // again, because its acceptance was persisted.
            RhinoApp.LoadPlugIn(typeof(AutoSectionPlugin).Assembly);
            shown.Clear();
            Run(AcceptAndStartTrial);
            Assert.IsNotType<EulaDialog>(shown.Single());
        }

        [Fact]
        public void DeclineCancelsAndAsksAgainNextRun()
        {
            // Decline returns Cancel, opens no form and leaves EulaAccepted false, so the second
            // run shows the agreement again.
            Assert.Equal(Result.Cancel, Run(d => Click(d, "Decline")));
            Assert.Null(OpenForm);
            Assert.False(Settings.GetBool("EulaAccepted", false));
            Run(d => Click(d, "Decline"));
            Assert.Equal(2, shown.Count(d => d is EulaDialog));
        }

        [Fact]
        public void SecondRunWhileFormIsOpenFocusesIt()
        {
            var form = OpenSectionForm();
            shown.Clear();
            // A second run with the form already open shows no dialog and keeps the same form.
            Assert.Equal(Result.Success, Run(AcceptAndStartTrial));
            Assert.Empty(shown);
            Assert.Same(form, OpenForm);
        }

        [Fact]
        public void ExpiredTrialOffersOnlyBuyOrCloseAndCancels()
        {
            // Eight days is past the seven-day trial, so the dialog changes title and drops the
            // start button.
            TrialStarted(8);
            var rc = Run(d =>
            {
                Assert.Equal("AutoSection™ Trial Expired", d.Title);
                Assert.Null(Find<Button>(d, "Start Without Email"));
                Click(d, "Close");
            });
            Assert.Equal(Result.Cancel, rc);
            Assert.Null(OpenForm);
        }

        [Fact]
        public void ClockSetBackIsTampering()
        {
            TrialStarted(2);
            // A last-used time two hours in the future means the clock went back; the command
            // fails before showing any dialog.
            Settings.SetString("Trial_LastUsedDate", DateTime.Now.AddHours(2).ToString("O"));
            Assert.Equal(Result.Failure, Run(AcceptAndStartTrial));
            Assert.Contains("System clock tampering detected. Trial locked.", History);
            Assert.Empty(shown);
        }

        [Fact]
        public void AnotherMachinesIdIsAnInvalidInstallation()
        {
            TrialStarted(2);
            Settings.SetString("Trial_MachineId", "another-machine");
            Assert.Equal(Result.Failure, Run(AcceptAndStartTrial));
            Assert.Contains("Invalid installation detected (Machine ID mismatch).", History);
        }

        [Fact]
        public void RegisteringGivesFourteenDaysFromTheOriginalStart()
        {
            // 3.5 days into a 7-day trial shows 4 days remaining (3.5 rounded up); registering
            // counts 14 days from the same start, 14 − 3.5 = 10.5, shown as 11.
            TrialStarted(3.5);
            bool? enabledForBadAddress = null;
            var rc = Run(d =>
            {
                Assert.Contains("You have 4 day(s) remaining", Info(d));
                Find<CheckBox>(d).Checked = true;
                Find<TextBox>(d).Text = "a@b";
                // The start button stays disabled while the address is "a@b" and is enabled for
                // the full address set next.
                enabledForBadAddress = Find<Button>(d, "Get 14 Days & Start").Enabled;
                Find<TextBox>(d).Text = "user@site.example";
                Click(d, "Get 14 Days & Start");
            });
            Assert.Equal(Result.Success, rc);
            Assert.False(enabledForBadAddress);
            Assert.Contains(OpenForm.Children.OfType<Label>(), l => l.Text == "11 days left in trial");
            Assert.True(Settings.GetBool("Trial_Registered", false));
            // The trial record sent to the server carries the e-mail together with the
            // trial_signup action.
            Assert.Contains("trial_signup", LicenseServer.WaitFor("user@site.example"));
        }

        [Fact]
        public void BuyOpensCheckoutWithEscapedEmailAndIsLogged()
        {
            TrialStarted(1);
            Run(d => { Find<TextBox>(d).Text = "a+b@x.example"; Click(d, "Purchase PRO Version"); });
            // The trailing "\n" proves the URL ends after the e-mail: no discount code is added
            // while the trial is still running.
            Assert.Contains("Open: https://store.example/checkout/buy/YOUR_PRODUCT_ID?checkout[email]=a%2Bb%40x.example\n", History);
            var record = LicenseServer.WaitFor("Click_Buy_From_TrialForm");
            Assert.NotNull(record);
            // Parse throws on a malformed body, so this line asserts that the logged record is
            // valid JSON.
            JsonDocument.Parse(record.Substring(record.IndexOf('{')));

            // Expired: the discount code is added.
            TrialStarted(9);
            Run(d => { Click(d, "Purchase PRO Version"); Click(d, "Close"); });
            Assert.Contains("?checkout[discount_code]=YOUR_DISCOUNT_CODE", History);
        }
    }

    public class LicenseManagerTests : HostTest
    {
        [Fact]
        public void MachineIdIsStableAndAnonymous()
        {
            string id = LicenseManager.GetMachineId();
            Assert.Equal(id, LicenseManager.GetMachineId());
            // 64 lowercase hex digits, the same value on every call.
            Assert.Matches("^[0-9a-f]{64}$", id);
            Assert.DoesNotContain(Environment.MachineName.ToLowerInvariant(), id);
        }

        [Fact]
        public void ServerRecordsAndRefusals()
        {
            // The server has no install date stored for this machine, so the lookup returns null.
            Assert.Null(LicenseManager.GetInstallDateFromServer(LicenseManager.GetMachineId()));
            Assert.InRange(LicenseManager.GetNetworkTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            LicenseManager.SendEulaAcceptance("m-1");
            // The quote in the address must be escaped in the JSON body; the read below gets it
            // back unchanged.
            LicenseManager.SendTrialData("q\"uote@x.example", "trial_signup");
            LicenseManager.SendUsageLog("{\"actionType\":\"Probe\"}");
            // Body finds the server line by its prefix of method, path and the start of the body,
            // then parses the JSON part.
            Assert.Equal("eula_accepted", Body("POST /eula {\"machineId\":\"m-1\"").GetProperty("action").GetString());
            Assert.Equal("q\"uote@x.example", Body("POST /trial {\"email\":\"q").GetProperty("email").GetString());
            Assert.Equal("Probe", Body("POST /usage {\"actionType\":\"Probe\"").GetProperty("actionType").GetString());
        }

        [Fact]
        public void OfflineFallsBackToTheLocalClockQuickly()
        {
            // Nothing listens on port 1 of the loopback address, so every call fails to connect.
            Environment.SetEnvironmentVariable("AUTOSECTION_SERVER_URL", "http://127.0.0.1:1");
            var started = DateTime.Now;
            // When the server cannot be reached, the network time falls back to the local clock.
            Assert.InRange(LicenseManager.GetNetworkTime(), started.AddSeconds(-1), DateTime.Now.AddSeconds(1));
            Assert.Null(LicenseManager.GetInstallDateFromServer("m-1"));
            LicenseManager.SendUsageLog("{}");
            // All three calls together must give up within ten seconds instead of hanging.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
        }

        static JsonElement Body(string prefix)
        {
            var line = LicenseServer.WaitFor(prefix);
            return JsonDocument.Parse(line.Substring(line.IndexOf('{'))).RootElement;
        }
    }
}
