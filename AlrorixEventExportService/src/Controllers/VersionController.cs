/*
 * Returns the version number of the executing assembly as the response body. Unlike the other
 * controllers here, this class carries no BasicAuth attribute of its own.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Reflection;
using log4net;
using System.Net;
using Swashbuckle.Swagger.Annotations;

namespace Alrorix.EventExport.Service.Controllers
{
   /// <summary>
   /// Controller to handler retrieval of the current API version
   /// </summary>
   public class VersionController : ApiController
   {
      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


      [ResponseType(typeof(Version))]
      [SwaggerResponse(HttpStatusCode.InternalServerError, "Error getting version information.", typeof(string))]
      public IHttpActionResult Get()
      {
         log.Debug("Get Version Request received from [" + Request.Headers.Host + "]");

         try
         {
            // GetExecutingAssembly is the assembly holding this controller, so the value is that
            // assembly's version; any exception becomes a 500.
            return Ok(Assembly.GetExecutingAssembly().GetName().Version);
         }
         catch (Exception ex)
         {
            log.Error("Exception caught getting version", ex);
            return InternalServerError(new Exception("Exception caught processing request", ex));
         }
      }
   }
}
