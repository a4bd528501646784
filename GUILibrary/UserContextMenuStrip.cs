using System;
using System.Windows.Forms;
using BaseLibrary;
using Reporters;
using System.Collections.Generic;
using System.ComponentModel;

namespace GUILibrary
{
    /// <summary>
    /// Context menu for handling user operations
    /// </summary>
    public class UserContextMenuStrip : ContextMenuStrip
    {
        //*************************************************************************
        /// <summary>
        /// Actions the login selection by presenting the login prompt
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="e"> Event parameters</param>
        //*************************************************************************
        private void toolStripMenuLogin_Click(object sender, EventArgs e)
        {
            // * * * Login * * *
            if (UserManagement.loggedIn) // we are already logged in 
            {
                // The early return leaves the saved details and the title bar untouched.
                MessageBox.Show("Already Logged In", "User Control", MessageBoxButtons.OK);
                return;
            }

            // run the login form prompt
            UserLogin Growler = new UserLogin();
            // ShowDialog blocks until the login form closes, so the save and title refresh below
            // run only after it closes, and they run whether or not a login succeeded.
            Growler.ShowDialog();

            // save details
            UserManagement.SaveUserDetails();

            // update the title bar
            UserManagement.UpdateTitle(ParentFormMain);
        }
        /// <summary>
        /// Logout of the system named selction
        /// </summary>
        /// <param name="sender"> sender object</param>
        /// <param name="e"> parameters</param>
        private void toolStripMenuLogout_Click(object sender, EventArgs e)
        {
            // * * * Logout * * *
            UserManagement.loggedIn = false;
            // These flags are cleared before SaveUserDetails so that the saved details hold the
            // logged-out state as well as the in-memory flag.
            UserManagement.userDetails.remainLoggedIn = false;
            UserManagement.userDetails.userValidated = false;

            // save details
            UserManagement.SaveUserDetails();

            // also turn off developer mode
            Reports.developerMode = false;
            // update the title bar with no logged in user
            UserManagement.UpdateTitle(ParentFormMain);
        }
        /// <summary>
        /// Handle the Update Role Menu
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="e"> Parameters</param>
        private void updateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // run the dialog box to update the user details
            UserDetailsForm UpdateDetails = new UserDetailsForm();
            UpdateDetails.ShowDialog();
        }
        /// <summary>
        /// Add new user details
        /// </summary>
        /// <param name="sender"> Sender object </param>
        /// <param name="e"> parameters</param>
        private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // create a new user control dialogue
            UserNew NewDetails = new UserNew();
            // After the new user dialog closes, the details are saved and the title is refreshed,
            // because the dialog may have changed the login state.
            NewDetails.ShowDialog();

            // update the user management for updated login
            UserManagement.SaveUserDetails();

            // update the title bar
            UserManagement.UpdateTitle(ParentFormMain);
        }

        /// <summary>
        /// Open context menu action, set the checks 
        /// </summary>
        /// <param name="sender"> sender object </param>
        /// <param name="e"> parameters</param>
        private void contextMenuStripUser_Opening(object sender, CancelEventArgs e)
        {
            // turn on the login state
            toolStripMenuItemLogin.Checked = UserManagement.loggedIn;

            // are we logged in ?
            if (UserManagement.loggedIn)
            {
                // The Opening handler recomputes every item's state from UserManagement.loggedIn
                // each time the menu opens, so the menu follows login changes made elsewhere
                // without any other refresh.
                toolStripMenuItemLogin.Checked = true;
                toolStripMenuItemLogin.Enabled = false;       // can not log in now
                toolStripMenuItemLogout.Enabled = true;
                updateToolStripMenuItem.Enabled = true;       // update about self
                newToolStripMenuItem.Enabled = false;         // CAN NOT ADD ANOTHER user
            }
            else
            {
                toolStripMenuItemLogin.Checked = false;
                toolStripMenuItemLogin.Enabled = true;          // can log in now
                toolStripMenuItemLogout.Enabled = false;        // can not log out
                updateToolStripMenuItem.Enabled = false;        // CAN NOT UPDATE ABOUT SELF
                newToolStripMenuItem.Enabled = true;            // CAN ADD ANOTHER user
            }
        }

        private Form ParentFormMain;
        //*************************************************************************

        /// <summary>
        /// Constructor
        /// </summary>
        public UserContextMenuStrip(Form mainform)
        {
            // The parent form is kept so that login, logout and new user can refresh its title bar
            // through UpdateTitle.
            this.ParentFormMain = mainform;
            // Layout is suspended while the items are created and added; ResumeLayout at the end
            // performs one layout pass instead of one per change.
            this.SuspendLayout();

            // create menu items

            this.toolStripMenuItemLogin = new ToolStripMenuItem();
            this.toolStripMenuItemLogout = new ToolStripMenuItem();
            this.updateToolStripMenuItem = new ToolStripMenuItem();
            this.newToolStripMenuItem = new ToolStripMenuItem();

            this.Items.AddRange(new ToolStripItem[] {
                                this.toolStripMenuItemLogin,
                               this.toolStripMenuItemLogout,
                               this.updateToolStripMenuItem,
                               this.newToolStripMenuItem
                               });

            this.toolStripMenuItemLogin.Name = "toolStripMenuItem3";
            this.toolStripMenuItemLogin.Size = new System.Drawing.Size(135, 22);
            this.toolStripMenuItemLogin.Text = "Login";
            this.toolStripMenuItemLogin.Click += new System.EventHandler(this.toolStripMenuLogin_Click);
            // toolStripMenuItem5
            this.toolStripMenuItemLogout.Name = "toolStripMenuItem5";
            this.toolStripMenuItemLogout.Size = new System.Drawing.Size(135, 22);
            this.toolStripMenuItemLogout.Text = "Logout";
            this.toolStripMenuItemLogout.Click += new System.EventHandler(this.toolStripMenuLogout_Click);
            // updateToolStripMenuItem
            this.updateToolStripMenuItem.Name = "updateToolStripMenuItem";
            this.updateToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.updateToolStripMenuItem.Text = "User Details";
            this.updateToolStripMenuItem.Click += new System.EventHandler(this.updateToolStripMenuItem_Click);
            // newToolStripMenuItem
            this.newToolStripMenuItem.Name = "newToolStripMenuItem";
            this.newToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.newToolStripMenuItem.Text = "New User";
            this.newToolStripMenuItem.Visible = true;    // always visible to support foundation user settings
            // This Enabled value holds only until the first Opening event; the Opening handler
            // then resets it on every open, disabling New User whenever a user is logged in.
            this.newToolStripMenuItem.Enabled = true;    // always visible to support foundation user settings
            this.newToolStripMenuItem.Click += new System.EventHandler(this.newToolStripMenuItem_Click);

            // contextMenuStripUser
            this.Name = "contextMenuStripUser";
            // The height of 92 fits the four 22-pixel items (4 x 22 = 88) with 4 pixels to spare,
            // and the width of 136 is one more than the 135-pixel item width.
            this.Size = new System.Drawing.Size(136, 92);
            this.Text = "User Management";
            // Opening fires before the menu is shown, so item states are set before the user can
            // click anything.
            this.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripUser_Opening);
            this.ResumeLayout();

        }

        #region Members
        private ToolStripMenuItem toolStripMenuItemLogin;
        private ToolStripMenuItem toolStripMenuItemLogout;
        private ToolStripMenuItem updateToolStripMenuItem;
        private ToolStripMenuItem newToolStripMenuItem;
        #endregion
    }
}
