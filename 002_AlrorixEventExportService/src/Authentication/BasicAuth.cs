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

         if (actionContext.Request.Headers.Authorization != null)
         {
            string authenticationString = actionContext.Request.Headers.Authorization.Parameter;

            // Decode the Base64 encoded username:password value
            string decodedAuthenticationString =
                Encoding.UTF8.GetString(Convert.FromBase64String(authenticationString));
            // Splitting at the first colon only keeps colons inside the password; a value without
            // a colon makes the index of 1 throw.
            string[] usernamePasswordArray = decodedAuthenticationString.Split(new[] { ':' }, 2);
            if (IsAuthorizedUser(usernamePasswordArray[0], usernamePasswordArray[1]))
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
