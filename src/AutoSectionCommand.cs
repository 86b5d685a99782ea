/*
 * Runs the AutoSection command. If a section window is already showing, it is reused. Otherwise
 * the command passes a chain of gates before opening a modeless SectionForm: syncing the install
 * date with the server, accepting the EULA, checking the machine binding and counting trial days.
 * The state lives in Settings keys (EulaAccepted and the Trial_ keys), which each run reads and
 * updates, with network time from LicenseManager as the clock. EulaDialog and TrialForm are modal
 * Dialog<bool> windows, and a true result lets the gate continue. TrialForm also exposes the
 * entered email, which raises the trial from 7 to 14 days.
 */
using System;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;

namespace AutoSection
{
    public class AutoSectionCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Holds the one open SectionForm. The Closed handler clears it, so the next run builds a
        /// new window.
        /// </summary>
        private static SectionForm _formInstance = null;
        
        /// <summary>
        /// Rhino creates the command, and the constructor publishes it through Instance.
        /// </summary>
        public AutoSectionCommand()
        {
            Instance = this;
        }

        public static AutoSectionCommand Instance { get; private set; }

        public override string EnglishName => "AutoSection";

        /// <summary>
        /// The steps run in a fixed order. The server date is written before Trial_InstallDate is
        /// read, and the EULA must be accepted before any trial state is touched. Every refusal
        /// returns before a form opens.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A visible window is only focused, so repeated runs never stack several forms.
            if (_formInstance != null && _formInstance.Visible)
            {
                _formInstance.Focus();
                return Result.Success;
            }

            string currentMachineId = LicenseManager.GetMachineId();

            // Sync install date from server for reinstall detection
            try
            {
                // .Result blocks the UI thread until the server lookup finishes. Task.Run puts the
                // lookup on the thread pool, so the blocking wait does not depend on a
                // continuation scheduled back onto the UI thread. A null answer leaves the stored
                // date unchanged.
                var serverDate = System.Threading.Tasks.Task.Run(() => LicenseManager.GetInstallDateFromServer(currentMachineId)).Result;
                if (serverDate != null)
                {
                    // The round-trip "O" format keeps the full timestamp and its kind, so
                    // DateTime.TryParse further down reads it back intact.
                    Settings.SetString("Trial_InstallDate", serverDate.Value.ToString("O"));
                }
            }
            catch
            {
                // Proceed with local value if offline
            }
            
            // EULA Check
            bool eulaAccepted = Settings.GetBool("EulaAccepted", false);
            if (!eulaAccepted)
            {
                string eulaText = @"END USER LICENSE AGREEMENT (EULA) for AutoSection™
Developed by: zenroTor

1. GRANT OF LICENSE
zenroTor grants you a non-exclusive, non-transferable license to use AutoSection™. The Trial/Lite version is for evaluation purposes only. The Pro version is licensed for use on a single machine per purchase.

2. RESTRICTIONS
You may not: (a) Reverse engineer, decompile, or disassemble the software; (b) Copy, modify, or create derivative works based on the software; (c) Redistribute, rent, or sell the Pro version without written consent from zenroTor.

3. DISCLAIMER OF WARRANTY
AutoSection™ is provided ""AS IS"". zenroTor does not guarantee that the software will be error-free. Section drawings, slopes, and elevations generated are for architectural visualization and planning assistance only.
Users must manually verify all measurements and technical data before construction or engineering application.

4. LIMITATION OF LIABILITY
In no event shall zenroTor be liable for any damages (including construction errors, financial loss, or legal disputes) arising out of the use of this software.

5. PRIVACY & DATA
AutoSection operates locally regarding project geometry. zenroTor only collects your email address if you voluntarily provide it for trial extension or updates. Additionally, the software collects an encrypted, anonymous Machine ID and basic usage statistics (such as processing times and feature frequency) to prevent abuse and improve performance. zenroTor does not collect, store, or have access to your project files, names, or 3D geometry.

6. REFUND POLICY
Due to the digital nature of the software, all sales of the Pro version are final and non-refundable. Users are encouraged to utilize the trial period before purchasing.

7. SUPPORT
zenroTor provides email support for technical issues but does not guarantee immediate resolution or compatibility with future Rhino versions.

8. TERMINATION
Any violation of this agreement will result in immediate termination of your license without refund.";
                var eulaDialog = new EulaDialog(eulaText);
                // ShowModal returns true only after an Accept click. Decline, or closing the
                // window, returns false.
                if (eulaDialog.ShowModal(RhinoEtoApp.MainWindow))
                {
                    Settings.SetBool("EulaAccepted", true);
                    // The flag is saved before the acceptance is reported, so it is already stored
                    // whatever the report does.
                    LicenseManager.SendEulaAcceptance(currentMachineId);
                }
                else
                {
                    return Result.Cancel; // User declined
                }
            }

            // Trial Check
            DateTime networkTime = LicenseManager.GetNetworkTime();

            // An empty string means the key was never written on this machine.
            string installMachineId = Settings.GetString("Trial_MachineId", "");
            string installDate = Settings.GetString("Trial_InstallDate", "");
            string lastUsedDate = Settings.GetString("Trial_LastUsedDate", "");
            bool isRegistered = Settings.GetBool("Trial_Registered", false);

            // Users who registered with an email get 14 days; everyone else gets 7.
            int trialDays = isRegistered ? 14 : 7;
            int daysUsed = 0;
            int daysRemaining = trialDays;
            bool isExpired = false;

            // With no stored install date this is treated as the first run: the machine id and the
            // current network time become the baseline for later runs.
            if (string.IsNullOrEmpty(installDate))
            {
                // มันใหม่สุดๆ บันทึก Machine ID
                Settings.SetString("Trial_MachineId", currentMachineId);
                Settings.SetString("Trial_InstallDate", networkTime.ToString("O"));
                Settings.SetString("Trial_LastUsedDate", networkTime.ToString("O"));
                // On this first-run path the count is set to 7 whatever isRegistered holds.
                daysRemaining = 7;
            }
            else 
            {
                // ตรวจสอบ Machine ID (ล็อคเครื่อง)
                if (installMachineId != currentMachineId)
                {
                    MessageBox.Show("Invalid installation detected (Machine ID mismatch).", "Error", MessageBoxType.Error);
                    return Result.Failure;
                }

                // อ่านอายุการใช้งาน
                DateTime dInstall, dLastUsed;
                // If either stored date fails to parse, the clock check is skipped and
                // daysRemaining stays at the full trialDays. A network time more than one hour
                // earlier than the last recorded use is refused; a clock up to an hour behind
                // still passes.
                if (DateTime.TryParse(installDate, out dInstall) && DateTime.TryParse(lastUsedDate, out dLastUsed))
                {
                    // กรณีย้อนเวลาคอม (หลอกระบบ)
                    if (networkTime < dLastUsed.AddHours(-1)) 
                    {
                        MessageBox.Show("System clock tampering detected. Trial locked.", "Error", MessageBoxType.Error);
                        return Result.Failure;
                    }
                    // Last-used is moved forward only after the clock check passes, so a refused
                    // run leaves the stored value as it was.
                    Settings.SetString("Trial_LastUsedDate", networkTime.ToString("O"));

                    // TimeSpan.Days counts whole days only. An install 8 days 23 hours ago gives
                    // 8, so a 7-day trial yields 7 - 8 = -1, which is clamped to 0 and marked
                    // expired.
                    daysUsed = (networkTime - dInstall).Days;
                    daysRemaining = trialDays - daysUsed;
                    if (daysRemaining <= 0) 
                    {
                        isExpired = true;
                        daysRemaining = 0;
                    }
                }
            }

            // Unregistered users see TrialForm on every run, expired or not. Registered users see
            // it only once their days are used up.
            if (isExpired || !isRegistered)
            {
                var trialForm = new TrialForm(daysRemaining);
                // Either continue button returns true. Close, or closing the window, returns false
                // and cancels the command.
                if (trialForm.ShowModal(RhinoEtoApp.MainWindow))
                {
                    // A non-empty email means the 14-day button was used. "Start Without Email"
                    // returns an empty email and keeps the current count.
                    if (!string.IsNullOrEmpty(trialForm.UserEmail))
                    {
                        Settings.SetBool("Trial_Registered", true);
                        Settings.SetString("Trial_UserEmail", trialForm.UserEmail);
                        
                        string email = trialForm.UserEmail;
                        // The signup is sent on the thread pool and not awaited, so the section
                        // window opens without waiting on the network.
                        Task.Run(() => LicenseManager.SendTrialData(email, "trial_signup"));
                        
                        // The count is recomputed against 14 days; for example, 5 days used gives
                        // 9 remaining. daysUsed is still 0 on a first run or when the dates failed
                        // to parse.
                        daysRemaining = 14 - daysUsed; 
                        isExpired = daysRemaining <= 0;
                    }

                    // Even after the dialog returned true, a count of zero or less stops the
                    // command here.
                    if (isExpired)
                    {
                        return Result.Cancel;
                    }
                }
                else
                {
                    return Result.Cancel;
                }
            }

            // The form receives the final day count. Owner ties it to Rhino's main window, and
            // Show opens it without blocking, so the command returns while the form stays open.
            _formInstance = new SectionForm(daysRemaining);
            // Clearing the field on close lets the check at the top of RunCommand open a fresh
            // window next time.
            _formInstance.Closed += (s, e) => { _formInstance = null; };
            _formInstance.Owner = RhinoEtoApp.MainWindow;
            _formInstance.Show();

            return Result.Success;
        }
    }

    /// <summary>
    /// Modal agreement window that returns true from Accept and false from Decline.
    /// </summary>
    public class EulaDialog : Dialog<bool>
    {
        public EulaDialog(string eulaText)
        {
            Title = "End User License Agreement";
            ClientSize = new Size(600, 450);

            var txtEula = new TextArea { Text = eulaText, ReadOnly = true };

            var chkAgree = new CheckBox { Text = "I have read and perform my agreement to the " };
            var linkEula = new LinkButton { Text = "Terms of Use", Font = SystemFonts.Default(9) };
            linkEula.Click += (s, e) => {
                // A failure to open the browser is ignored, so the dialog stays usable.
                try { Application.Instance.Open("https://product.example/#eula"); } catch { }
            };

            var btnOk = new Button { Text = "Accept", Enabled = false };
            var btnCancel = new Button { Text = "Decline" };

            var layoutLink = new StackLayout { Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Spacing = 2, Items = {
                new StackLayoutItem(chkAgree),
                new StackLayoutItem(linkEula)
            }};

            var layoutBtns = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 10, Items = {
                new StackLayoutItem(btnCancel), new StackLayoutItem(btnOk)
            }};

            // Accept is enabled only while the box is ticked. CheckBox.Checked is nullable, and
            // null counts as unticked.
            chkAgree.CheckedChanged += (s, e) => btnOk.Enabled = chkAgree.Checked ?? false;
            btnOk.Click += (s, e) => Close(true);
            btnCancel.Click += (s, e) => Close(false);

            Content = new StackLayout {
                Padding = 10,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new StackLayoutItem(txtEula, true),
                    new StackLayoutItem(layoutLink),
                    new StackLayoutItem(layoutBtns, HorizontalAlignment.Right)
                }
            };
        }

        private void AcceptDialog(object s, EventArgs e) => Close(true);

        private void DeclineDialog(object s, EventArgs e) => Close(false);
    }

    /// <summary>
    /// Modal trial prompt. It returns true to continue, with or without an email in UserEmail, and
    /// false to stop. When no days remain, only Buy and Close are shown.
    /// </summary>
    public class TrialForm : Dialog<bool>
    {
        public string UserEmail { get; private set; } = "";
        /// <summary>
        /// A fresh SectionLogic with no picks, used only so the Buy click can write an analytics
        /// record.
        /// </summary>
        private SectionLogic _logic = new SectionLogic();

        /// <summary>
        /// Loads the logo from the assembly's embedded resources. A missing resource, or an
        /// exception while opening or decoding it, returns null, and the caller shows a text label
        /// instead.
        /// </summary>
        private Image GetEmbeddedLogo()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Resource name defaults to "AutoSection.AutoSectionsLogoWOutline32X32.png"
                string resourceName = "AutoSection.AutoSectionsLogoWOutline32X32.png";
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        public TrialForm(int daysRemaining)
        {
            // Zero or negative days count as expired. This one flag decides the title, the message
            // colour, whether the email inputs appear and which buttons are shown.
            bool isExpired = daysRemaining <= 0;
            Title = isExpired ? "AutoSection™ Trial Expired" : "AutoSection™ LITE";
            ClientSize = new Size(520, 550);
            MinimumSize = new Size(520, 550);
            Padding = new Padding(30, 20);
            BackgroundColor = Colors.White;
            Resizable = false;

            var buttonColor = Colors.DodgerBlue;
            var grayColor = new Color(0.6f, 0.6f, 0.6f, 1.0f);
            
            var headerFont = SystemFonts.Bold(14);
            var textFont = SystemFonts.Default(10);

            // Logo or fallback text
            var logoImage = GetEmbeddedLogo();
            Control logoCtrl;
            if (logoImage != null)
            {
                logoCtrl = new ImageView { Image = logoImage, Size = new Size(124, 124) };
            }
            else
            {
                logoCtrl = new Label { Text = "AutoSection", Font = headerFont };
            }

            var headerLabel = new Label 
            { 
                Text = "AutoSection™ LITE", 
                Font = headerFont, 
                TextAlignment = TextAlignment.Center 
            };

            string infoText = isExpired 
                ? "Your trial has expired.\nPlease purchase the PRO version to continue."
                : $"Welcome to AutoSection! You have {daysRemaining} day(s) remaining.\n\nEnter your email to INSTANTLY upgrade your trial to 14 days!";
            var infoLabel = new Label 
            { 
                Text = infoText, 
                Font = textFont, 
                TextColor = isExpired ? Colors.Red : Colors.Black,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word
            };

            var secureLabel = new Label
            {
                Text = "🔒 Your data is securely encrypted.",
                Font = SystemFonts.Default(8),
                TextColor = grayColor,
                TextAlignment = TextAlignment.Center
            };

            var txtEmail = new TextBox 
            { 
                PlaceholderText = "Enter your email address...",
                Width = 300
            };
            
            var chkUpdates = new CheckBox
            {
                Text = "I agree to receive updates and extend my trial",
                Font = SystemFonts.Default(9),
            };

            var layoutEmail = new StackLayout
            {
                Spacing = 5,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { txtEmail, chkUpdates, secureLabel }
            };

            var btnContinueWithEmail = new Button 
            { 
                Text = "Get 14 Days & Start",
                BackgroundColor = buttonColor,
                TextColor = Colors.Black,
                Height = 35
            };
            
            var btnContinueWithoutEmail = new Button 
            { 
                Text = "Start Without Email",
                Height = 35
            };

            var btnBuy = new Button 
            { 
                Text = "Purchase PRO Version",
                Height = 35
            };

            var btnClose = new Button 
            { 
                Text = "Close",
                Height = 35
            };

            // Events
            void ValidateInput()
            {
                string email = txtEmail.Text.Trim();
                bool isValidEmail = email.Contains("@") && email.Contains(".") && 
                                    email.LastIndexOf(".") > email.IndexOf("@") + 1 &&
                                    email.IndexOf("@") > 0 &&
                                    (email.Length - email.LastIndexOf(".")) > 1;
                                    
                // The 14-day button is enabled only when the address passes and the consent box is
                // ticked.
                bool hasConsent = chkUpdates.Checked ?? false;
                
                btnContinueWithEmail.Enabled = isValidEmail && hasConsent;
                // White text is used only while the button is enabled, against its blue
                // background.
                btnContinueWithEmail.TextColor = btnContinueWithEmail.Enabled ? Colors.White : Colors.Black;
            }

            btnContinueWithEmail.Enabled = false;
            
            // When expired, no input handlers are attached, so ValidateInput never runs and both
            // continue buttons stay disabled.
            if (isExpired)
            {
                // If expired, force them to Buy or Close. 
                btnContinueWithEmail.Enabled = false;
                btnContinueWithoutEmail.Enabled = false;
            }
            else
            {
                txtEmail.TextChanged += (s, e) => ValidateInput();
                chkUpdates.CheckedChanged += (s, e) => ValidateInput();
            }

            btnBuy.Click += (s, e) => {
                // The dialog's own SectionLogic holds no picks, so the record reports empty
                // geometry with the default options.
                AnalyticsManager.LogAction("Click_Buy_From_TrialForm", _logic, 0, true);
                try
                {
                    string entered = txtEmail.Text.Trim();
                    string buyUrl = "https://store.example/checkout/buy/YOUR_PRODUCT_ID";
                    var urlParams = new System.Collections.Generic.List<string>();
                    
                    // The email goes to checkout only when it contains an @. Uri.EscapeDataString
                    // keeps characters such as + or & from breaking the query.
                    if (!string.IsNullOrEmpty(entered) && entered.Contains("@"))
                    {
                        urlParams.Add($"checkout[email]={Uri.EscapeDataString(entered)}");
                    }
                    
                    if (isExpired)
                    {
                        // Pass the discount code for expired trials
                        urlParams.Add("checkout[discount_code]=YOUR_DISCOUNT_CODE");
                    }

                    // A query string is appended only when at least one parameter exists, with the
                    // parameters joined by &.
                    if (urlParams.Count > 0)
                    {
                        buyUrl += "?" + string.Join("&", urlParams);
                    }
                    
                    Application.Instance.Open(buyUrl);
                }
                catch (Exception ex)
                {
                     // Errors from building or opening the link are written to the Rhino command
                     // line, and the dialog stays open.
                     Rhino.RhinoApp.WriteLine("Error: " + ex.Message);
                }
            };

            // The caller reads UserEmail after ShowModal returns, and a non-empty value registers
            // the trial.
            btnContinueWithEmail.Click += (s, e) => {
                UserEmail = txtEmail.Text.Trim();
                Close(true);
            };

            // An empty UserEmail together with a true result means "continue unregistered".
            btnContinueWithoutEmail.Click += (s, e) => {
                UserEmail = "";
                Close(true);
            };

            btnClose.Click += (s, e) => Close(false);

            // Build Layout
            var layout = new DynamicLayout { Spacing = new Size(0, 15) };
            
            layout.AddRow(null, logoCtrl, null);
            layout.AddRow(null, headerLabel, null);
            layout.AddRow(null, infoLabel, null);
            
            // The email block is laid out only while days remain.
            if (!isExpired)
            {
                layout.Add(new Panel { Height = 10 });
                layout.AddRow(null, layoutEmail, null);
            }
            
            layout.Add(new Panel { Height = 20 });
            var supportLabel = new Label 
            { 
                Text = "Need help or have questions? Contact: support@vendor.example", 
                Font = SystemFonts.Default(9), 
                TextColor = grayColor,
                TextAlignment = TextAlignment.Center
            };
            layout.AddRow(null, supportLabel, null);
            layout.Add(new Panel { Height = 10 });
            // Adding null to a DynamicLayout inserts a flexible spacer, which pushes the button
            // row to the bottom.
            layout.Add(null); 

            var buttonLayout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalContentAlignment = HorizontalAlignment.Center };
            buttonLayout.Items.Add(new StackLayoutItem(btnBuy, true));
            
            // An expired trial shows Buy and Close. Otherwise the row holds Buy, Start Without
            // Email and the 14-day button. The true expand flag lets each button share the row's
            // width equally.
            if (isExpired)
            {
                buttonLayout.Items.Add(new StackLayoutItem(btnClose, true));
            }
            else
            {
                buttonLayout.Items.Add(new StackLayoutItem(btnContinueWithoutEmail, true));
                buttonLayout.Items.Add(new StackLayoutItem(btnContinueWithEmail, true));
            }
            
            layout.AddRow(null, buttonLayout, null);

            Content = layout;
        }

        private void ContinueWithoutEmail(object s, EventArgs e)
        {
            UserEmail = "";
            Close(true);
        }

        private void CloseForm(object s, EventArgs e)
        {
            Close(false);
        }
    }
}
