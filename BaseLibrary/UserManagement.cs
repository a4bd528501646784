// STAND-IN: sign-in is a service this build does not have. UserManagement.Login ALWAYS refuses, so nobody is ever logged in
// (loggedIn stays false, userDetails.userValidated stays false) and the licence level stays the lowest (UserLevel.Expired).
// There is no key, no offline licence and no other way past the login / licence checks: the write diagnostics stop at their
// own "You need to be logged in" check. The forms (UserLogin, UserNew, UserDetailsForm) collect what the user types and
// report the refusal.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Reporters;

namespace BaseLibrary
{
    /// <summary>
    /// What we keep about the user between runs (never a password)
    /// </summary>
    public class UserDetails
    {
        public string email = "";
        public string name = "";
        public string company = "";
        /// <summary>
        /// The user asked to stay logged in (meaningless while sign-in always refuses)
        /// </summary>
        public bool remainLoggedIn;
        /// <summary>
        /// The sign-in service confirmed the user: never true here
        /// </summary>
        public bool userValidated;
    }

    /// <summary>
    /// The signed-in user and their licence. See the note at the top of the file: sign-in always refuses.
    /// </summary>
    public class UserManagement
    {
        public const string signInUnavailable = "Sign-in is not available in this build: the sign-in service is not part of it. You are not logged in.";

        /// <summary>
        /// Always false: nobody can log in
        /// </summary>
        public static bool loggedIn;

        /// <summary>
        /// Set by regression runs (no UI updates from diagnostics)
        /// </summary>
        public static bool regressionRunning;

        /// <summary>
        /// Shared by all the forms; edits stay in memory until SaveUserDetails writes them.
        /// </summary>
        public static UserDetails userDetails = new UserDetails();

        /// <summary>
        /// The constructor is private, so this is the only instance, and userLicenseLevel is read
        /// through it.
        /// </summary>
        public static readonly UserManagement singleton = new UserManagement();

        /// <summary>
        /// The licence of the signed-in user: the lowest, since nobody signs in
        /// </summary>
        public UserLevel userLicenseLevel { get; private set; } = UserLevel.Expired;

        private UserManagement()
        {
        }

        /// <summary>
        /// Asks the sign-in service to log the user in. There is none: always refuses (returns false, reason says why).
        /// </summary>
        public static bool Login(string email, string password, out string reason)
        {
            // A null email leaves the stored one unchanged. Otherwise the trimmed address is kept
            // even though the login is refused, so the login form shows it next time.
            if (email != null)
            {
                userDetails.email = email.Trim();
            }
            // Every call resets all three login fields, whatever they held before.
            loggedIn = false;
            userDetails.userValidated = false;
            singleton.userLicenseLevel = UserLevel.Expired;
            reason = signInUnavailable;
            return false;
        }

        static string detailsFilename
        {
            // Falls back to the working directory when no application directory is set.
            get { return Path.Combine(Reports.applicationFileDirectory ?? ".", "User Details.xml"); }
        }

        /// <summary>
        /// Keeps userDetails (not a login state: userValidated is always saved false)
        /// </summary>
        public static void SaveUserDetails()
        {
            try
            {
                // Forced to false before writing, so a saved file never records a validated user.
                userDetails.userValidated = false;
                Directory.CreateDirectory(Path.GetDirectoryName(detailsFilename));
                using (StreamWriter sw = new StreamWriter(detailsFilename))
                {
                    new XmlSerializer(typeof(UserDetails)).Serialize(sw, userDetails);
                }
            }
            catch (Exception e)
            {
                // Failures are reported, not thrown, so the caller (such as the details form's
                // Save) carries on.
                Reports.MessagePanic("m2995 - Could not save the user details", e);
            }
        }

        /// <summary>
        /// Sets the form's title to the product, its version and the logged-in user
        /// </summary>
        public static void UpdateTitle(Form form)
        {
            // Always says not logged in, since nothing sets loggedIn to true.
            form.Text = Application.ProductName + " " + Reports.productVersion + " - not logged in";
        }
    }

    /// <summary>
    /// The user's e-mail and password, handed to UserManagement.Login (which refuses)
    /// </summary>
    public class UserLogin : Form
    {
        protected TextBox textBoxEmail = new TextBox();
        protected TextBox textBoxPassword = new TextBox();
        protected Label labelResult = new Label();

        public UserLogin()
        {
            Text = "Log In";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 150);
            Controls.Add(new Label { Text = "E-mail", Location = new Point(12, 15), AutoSize = true });
            textBoxEmail.SetBounds(90, 12, 255, 20);
            textBoxEmail.Text = UserManagement.userDetails.email;
            Controls.Add(textBoxEmail);
            Controls.Add(new Label { Text = "Password", Location = new Point(12, 45), AutoSize = true });
            textBoxPassword.SetBounds(90, 42, 255, 20);
            textBoxPassword.UseSystemPasswordChar = true;
            Controls.Add(textBoxPassword);
            labelResult.SetBounds(12, 72, 336, 36);
            Controls.Add(labelResult);
            // The Log In button has no DialogResult, so the form stays open to show the reason;
            // only Close dismisses it.
            Button ok = new Button { Text = "Log In", Location = new Point(189, 115) };
            ok.Click += (s, e) => Submit();
            Controls.Add(ok);
            Button cancel = new Button { Text = "Close", Location = new Point(270, 115), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            // Enter submits and Escape closes.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        protected virtual void Submit()
        {
            string reason;
            UserManagement.Login(textBoxEmail.Text, textBoxPassword.Text, out reason);
            // Cleared after each attempt so the password does not stay in the box.
            textBoxPassword.Text = "";
            labelResult.Text = reason;
        }
    }

    /// <summary>
    /// Registration of a new user: needs the sign-in service too, so it is refused the same way
    /// </summary>
    public class UserNew : UserLogin
    {
        public UserNew()
        {
            Text = "New User";
        }

        /// <summary>
        /// Does not call Login. Only the trimmed e-mail is kept, in memory, until something saves
        /// it.
        /// </summary>
        protected override void Submit()
        {
            UserManagement.userDetails.email = textBoxEmail.Text.Trim();
            textBoxPassword.Text = "";
            labelResult.Text = "Registration is not available in this build: " + UserManagement.signInUnavailable;
        }
    }

    /// <summary>
    /// Shows and edits the kept user details (name, company, e-mail); they change nothing about login or licence
    /// </summary>
    public class UserDetailsForm : Form
    {
        readonly TextBox textBoxName = new TextBox();
        readonly TextBox textBoxCompany = new TextBox();
        readonly TextBox textBoxEmail = new TextBox();

        public UserDetailsForm()
        {
            Text = "User Details";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 160);
            AddRow("Name", textBoxName, UserManagement.userDetails.name, 12);
            AddRow("Company", textBoxCompany, UserManagement.userDetails.company, 42);
            AddRow("E-mail", textBoxEmail, UserManagement.userDetails.email, 72);
            Controls.Add(new Label { Text = "Licence: " + UserManagement.singleton.userLicenseLevel + " (not logged in)", Location = new Point(12, 102), AutoSize = true });
            // DialogResult.OK closes the dialog only after the Click handler below has run, so the
            // details are saved first.
            Button save = new Button { Text = "Save", Location = new Point(189, 127), DialogResult = DialogResult.OK };
            save.Click += (s, e) =>
            {
                UserManagement.userDetails.name = textBoxName.Text.Trim();
                UserManagement.userDetails.company = textBoxCompany.Text.Trim();
                UserManagement.userDetails.email = textBoxEmail.Text.Trim();
                UserManagement.SaveUserDetails();
            };
            Controls.Add(save);
            Button cancel = new Button { Text = "Cancel", Location = new Point(270, 127), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
        }

        void AddRow(string label, TextBox box, string value, int y)
        {
            // The label sits 3 px lower than its box so the two texts line up.
            Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
            box.SetBounds(90, y, 255, 20);
            // A null value shows as an empty box.
            box.Text = value ?? "";
            Controls.Add(box);
        }
    }
}
