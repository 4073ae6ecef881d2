/*
 * Serves stored access events to authenticated callers and records when each returned event was
 * first handed out. A query reads AccessEvent rows by starting ID, by arrival time, or, with
 * neither, those still lacking a sentTime. The rows are returned sorted by ID inside an
 * AlrorixAccessEventList and are then stamped in the same table, so a later call without
 * parameters skips them.
 */
using Alrorix.EventExport.Service.Authentication;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Reflection;
using log4net;
using System.Collections.Generic;
using Alrorix.EventExport.Pacs.Models;
using System.Linq;
using Alrorix.EventExport.Pacs.SQL;
using System.Net;
using Swashbuckle.Swagger.Annotations;
using Newtonsoft.Json;

namespace Alrorix.EventExport.Service.Controllers
{
   [BasicAuth]
   public class AccessEventsController : ApiController
   {
      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      /// <param name="startId">Optional value to start processing events from an ID</param>
      /// <param name="startDate">Optional start date to begin processing</param>
      [ResponseType(typeof(AlrorixAccessEventList))]
      [SwaggerResponse(HttpStatusCode.NotFound, "No access events to process", typeof(string))]
      [SwaggerResponse(HttpStatusCode.InternalServerError, "Error getting the information from the database.", typeof(string))]
      public IHttpActionResult Get(int? startId = null, DateTime? startDate = null )
      {
         log.Debug("Get AccessEvent Request received from [" + Request.Headers.Host + "]");

         try
         {
            List<AlrorixAccessEvent> accessEvents = null;

            // startId wins when both parameters are given, and startDate is then ignored; both
            // filters are inclusive, so startId 42 returns row 42 itself.
            if (startId.HasValue)
            {
               log.Debug(string.Format("Get events after id [{0}]", startId));
               accessEvents = SqliteClient.Get<AlrorixAccessEvent>("Select * from AccessEvent where ID >= @ID", new { ID = startId });
            }
            else if (startDate.HasValue)
            {
               log.Debug(string.Format("Get events after date [{0}]", startDate));
               accessEvents = SqliteClient.Get<AlrorixAccessEvent>("Select * from AccessEvent where arrivalTime >= @afterDate", new { afterDate = startDate });
            }
            else
            {
               log.Debug("Get events that haven't been sent");
               accessEvents = SqliteClient.Get<AlrorixAccessEvent>("Select * from AccessEvent where sentTime is null", null);
            }

            // A null or empty result gives 404 with a text body, and nothing is stamped.
            if (accessEvents == null || !accessEvents.Any())
            {
               return Content(HttpStatusCode.NotFound, "No events to send.");
            }

            log.Debug(string.Format("Returning [{0}]", accessEvents.Count));

            AlrorixAccessEventList locations = new AlrorixAccessEventList();
            // The events go into the Locations property sorted by ID, so query rows 9, 3, 5 are
            // returned as 3, 5, 9.
            locations.Locations.AddRange(accessEvents.OrderBy(e => e.ID));

            // Only the returned rows are marked, their IDs passed as one JSON array; rows already
            // sent keep their first sentTime.
            string ids = JsonConvert.SerializeObject(accessEvents.Select(e => e.ID));
            // The IDs become JSON text such as [3,5,9], which SQLite's json_each expands into one
            // row per ID. The stored time is UTC. The update runs before Ok, so a failure here
            // reaches the catch and returns 500 instead of the events.
            SqliteClient.Execute("Update AccessEvent set sentTime = @SentTime where sentTime is null and ID in (select value from json_each(@Ids))", new { SentTime = DateTime.UtcNow, Ids = ids });

            return Ok(locations);
         }
         catch (Exception ex)
         {
            log.Error("Exception caught getting version", ex);
            return InternalServerError(new Exception("Exception caught processing request", ex));
         }
      }
   }
}
