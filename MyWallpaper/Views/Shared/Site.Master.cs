/*
 * Code-behind for an ASP.NET Web Forms master page that exposes its head element and two content
 * placeholders, with no load-time logic.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace MyWallpaper.Views.Shared
{
    public class Site : System.Web.UI.MasterPage
    {
        /// <summary>
        /// ASP.NET assigns these fields only when each name matches a control ID in the master page
        /// markup.
        /// </summary>
        protected HtmlHead Head1;
        protected ContentPlaceHolder TitleContent;
        protected ContentPlaceHolder MainContent;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
