/*
 * Serves a page whose response is a greeting that Greeter builds from the name query value.
 */
using System;
using System.Web.UI;

namespace TraceSite
{
    public class DefaultPage : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            Response.Write(Greeter.Greet(Request.QueryString["name"]));
        }
    }

    public static class Greeter
    {
        public static string Greet(string name)
        {
            return "Hello " + name;
        }
    }
}
