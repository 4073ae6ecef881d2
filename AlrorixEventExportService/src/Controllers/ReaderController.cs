/*
 * Returns reader records from the Reader table to authenticated callers, either all of them or
 * only those without a SentTime. It then stamps SentTime so later default calls skip them. An
 * empty result gives 404 without stamping, and any exception gives 500.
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
using Alrorix.EventExport.Pacs.SQL;
using System.Linq;
using System.Net;
using Swashbuckle.Swagger.Annotations;

namespace Alrorix.EventExport.Service.Controllers
{
   [BasicAuth]
   public class ReaderController : ApiController
   {
      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      [ResponseType(typeof(AlrorixReaderList))]
      [SwaggerResponse(HttpStatusCode.InternalServerError, "Error getting the information from the database.", typeof(string))]
      public IHttpActionResult Get(Boolean includeAll = false)
      {
         log.Debug("Get Reader Request received from [" + Request.Headers.Host + "]");

         try
         {

            List<AlrorixReader> readers = null;

            if (includeAll)
            {
               log.Debug("Get all readers");
               readers = SqliteClient.Get<AlrorixReader>("Select * from Reader", null);
            }
            else
            {
               log.Debug("Get readers that haven't been sent");

               readers = SqliteClient.Get<AlrorixReader>("Select * from Reader where SentTime is null", null);
            }

            // A null or empty list returns 404 with a text body.
            if (readers == null || !readers.Any())
            {
               return Content(HttpStatusCode.NotFound, "No updated readers");
            }

            log.Debug(string.Format("Returning [{0}]", readers.Count));

            AlrorixReaderList readerList = new AlrorixReaderList();
            readerList.ReaderList = readers;

            // Stamping is by ID range, not by the returned list. Returned IDs 4, 7, 10 give maxId
            // 10, so every unsent row with ID up to 10 gets the current UTC time. With includeAll,
            // this covers all unsent rows that were read.
            long maxId = readers.Max(e => e.ID);
            SqliteClient.Execute("Update Reader set SentTime = @SentTime where SentTime is null and ID <= @MaxId", new { SentTime = DateTime.UtcNow, MaxId = maxId });

            return Ok(readerList);
         }
         catch (Exception ex)
         {
            log.Error("Exception caught getting version", ex);
            return InternalServerError(new Exception("Exception caught processing request", ex));
         }
      }
   }
}
