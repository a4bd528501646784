using System.Windows.Forms;
using Reporters;

namespace BaseLibrary
{
    /// <summary>
    /// The signed-in user. Only the title bar so far: there is no sign-in, so nobody is ever logged in.
    /// </summary>
    public class UserManagement
    {
        /// <summary>
        /// Sets the form's title to the product, its version and the logged-in user
        /// </summary>
        public static void UpdateTitle(Form form)
        {
            form.Text = Application.ProductName + " " + Reports.productVersion + " - not logged in";
        }
    }
}
