// Stand-in for System.Web's FormsAuthentication, whose FormsCookieName throws under Mono outside ASP.NET:
// the forms-authentication cookie has ASP.NET's default name.
namespace System.Web.Security
{
    public static class FormsAuthentication
    {
        public static string FormsCookieName
        {
            get { return ".ASPXAUTH"; }
        }
    }
}
