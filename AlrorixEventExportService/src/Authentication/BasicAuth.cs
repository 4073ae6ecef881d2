using Alrorix.EventExport.Pacs.Config;
using log4net;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Alrorix.EventExport.Service.Authentication
{
   public class BasicAuth : AuthorizeAttribute
   {
      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      private static string _decryptedApiPassword = "API_PASSWORD_PLACEHOLDER";
      private static string _apiUsername = "zenlerel";

      public override void OnAuthorization(HttpActionContext actionContext)
      {
         log.Debug("Authorization request received");

         //Update the username/password to use the info from the config manager
         _apiUsername = ConfigManager.Configuration.WebServiceUsername;
         _decryptedApiPassword = DetriosLib.StringCipher.TryToDecrypt(ConfigManager.Configuration.WebServicePassword);

         bool authorized = false;

         // Only a Basic header with a parameter is read. Another scheme, bad Base64 or a value
         // without a colon is refused like wrong credentials.
         if (string.Equals(actionContext.Request.Headers.Authorization?.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) && actionContext.Request.Headers.Authorization.Parameter != null)
         {
            string authenticationString = actionContext.Request.Headers.Authorization.Parameter;

            // Decode the Base64 encoded username:password value
            string decodedAuthenticationString = string.Empty;
            try
            {
               decodedAuthenticationString = Encoding.UTF8.GetString(Convert.FromBase64String(authenticationString));
            }
            catch (FormatException)
            {
               // Left empty, so the check below fails.
            }
            // Splitting at the first colon only keeps colons inside the password.
            string[] usernamePasswordArray = decodedAuthenticationString.Split(new[] { ':' }, 2);
            if (usernamePasswordArray.Length == 2 && IsAuthorizedUser(usernamePasswordArray[0], usernamePasswordArray[1]))
            {
               Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(usernamePasswordArray[0]), null);
               authorized = true;
            }
         }

         // Any request without an Authorization header, or with wrong credentials, gets the
         // standard unauthorized response.
         if (!authorized)
         {
            HandleUnauthorizedRequest(actionContext);
         }
      }

      public static bool IsAuthorizedUser(string Username, string Password)
      {
         return Username == _apiUsername && Password == _decryptedApiPassword;
      }
   }
}
