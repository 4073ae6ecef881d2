/*
 * Builds an ApiStatus report from the latest event arrival times in SQLite and the flags of
 * Service.PacsClient. Each part sits in its own try block. A failed database read leaves the times
 * null, and a failed status check leaves the status Offline, while the response is still 200.
 */
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.SQL;
using Alrorix.EventExport.Service.Authentication;
using Alrorix.EventExport.Service.Models;
using log4net;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Description;

namespace Alrorix.EventExport.Service.Controllers
{
   [BasicAuth]
   public class StatusController : ApiController
   {
      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      [ResponseType(typeof(ApiStatus))]
      [SwaggerResponse(HttpStatusCode.InternalServerError, "Error getting the information from the database.", typeof(string))]
      public IHttpActionResult Get()
      {
         try
         {
            log.Debug("Get ApiStatus Request received from [" + Request.Headers.Host + "]");

            DateTime? accessEventTime = null;
            DateTime? hardwareEventTime = null;
            Boolean overallStatus = false;

            try
            {
               // Max over an empty table yields a single NULL, so the time stays null; the
               // null-conditional also covers a null list from Get.
               accessEventTime = SqliteClient.Get<DateTime?>("Select Max(arrivalTime) from AccessEvent", null)?.FirstOrDefault();

               hardwareEventTime = SqliteClient.Get<DateTime?>("Select Max(arrivalTime) from HardwareEvent", null)?.FirstOrDefault();
            }
            catch (Exception ex)
            {
               log.Error("Exception caught getting last event information", ex);
            }

            try
            {
               // Online needs both the query API and the access listener. The hardware listener
               // counts only when hardware events are enabled, so with them disabled and both
               // others up the result is Online.
               overallStatus = Service.PacsClient.IsApiOnline 
                                && Service.PacsClient.IsAccessEventListenerOnline 
                                && (!ConfigManager.Configuration.EnableHardwareEvents || Service.PacsClient.IsHardwareEventListenerOnline);
            }
            catch (Exception ex)
            {
               log.Error("Exception caught getting API status", ex);
            }

            // The client flags are read again here, outside the inner try blocks, so an exception
            // from them reaches the outer catch and returns 500.
            ApiStatus apiStatus = new ApiStatus
            {
               PacsType = Service.PacsClient.Name,
               Status = overallStatus ? "Online" : "Offline",
               AccessListenerOnline =  Service.PacsClient.IsAccessEventListenerOnline,
               HardwareListenerOnline = !ConfigManager.Configuration.EnableHardwareEvents || Service.PacsClient.IsHardwareEventListenerOnline,
               QueryOnline =  Service.PacsClient.IsApiOnline,
               LastAccessEventTime = accessEventTime,
               LastHardwareEventTime = hardwareEventTime
            };

            return Ok(apiStatus);
         }
         catch (Exception ex)
         {
            log.Error("Exception caught getting status", ex);
            return InternalServerError(new Exception("Exception caught processing request", ex));
         }
      }
   }
}
