/*
 * Reads and writes the PACS settings kept as JSON in the AlrorixConfig row whose type is
 * pacsConfig. Get turns that row back into a PacsConfig, or returns a default one when no row
 * exists. Post first applies the cardholder ID field and event filter to
 * ConfigManager.Configuration, emptying the Cardholder table when the field changes, then inserts
 * or updates the row; any exception becomes a 500.
 */
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.Models;
using Alrorix.EventExport.Pacs.SQL;
using Alrorix.EventExport.Service.Authentication;
using log4net;
using Newtonsoft.Json;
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
   public class PacsConfigController : ApiController
   {
      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      [ResponseType(typeof(PacsConfig))]
      [SwaggerResponse(HttpStatusCode.InternalServerError, "Error getting the information from the database.", typeof(string))]
      public IHttpActionResult Get()
      {
         log.Debug("Get PacsConfig Request received from [" + Request.Headers.Host + "]");

         try
         {
            // Only the first matching row is used; a JSON deserialization error lands in the catch
            // and returns 500.
            var pacsConfigRecord = SqliteClient.Get<AlrorixConfig>("Select * from AlrorixConfig where type = 'pacsConfig'", null).FirstOrDefault();

            if (pacsConfigRecord == null)
            {
               // With no stored row the caller still gets 200 and a PacsConfig built by its
               // parameterless constructor.
               return Ok(new PacsConfig());
            }

            PacsConfig pacsConfig = JsonConvert.DeserializeObject<PacsConfig>(pacsConfigRecord.config);

            return Ok(pacsConfig);
         }
         catch (Exception ex)
         {
            log.Error("Exception caught getting PACS config information", ex);

            return InternalServerError(new Exception("Exception caught processing request", ex));
         }
      }

      [SwaggerResponse(HttpStatusCode.OK, "Updated processed.", typeof(string))]
      [SwaggerResponse(HttpStatusCode.InternalServerError, "Error getting the information from the database.", typeof(string))]
      public IHttpActionResult Post(PacsConfig config)
      {
         log.Debug("Post PacsConfig Request received from [" + Request.Headers.Host + "]");

         try
         {
            // The comparison runs against the current value before it is overwritten below, so
            // cardholders are deleted only when the field really changes. A null body throws here
            // and returns 500.
            if (config.CardholderIdField != ConfigManager.Configuration.CardholderIdField)
            {
               log.Debug("Cardholder ID field has changed.  Delete cardholder records");
               SqliteClient.Execute("Delete from Cardholder", null);
            }

            ConfigManager.Configuration.CardholderIdField = config.CardholderIdField;

            // The list is stored as comma-joined text, so [3, 7, 12] becomes "3,7,12"; a null or
            // empty list sets the filter to null.
            if (config.EventsIncluded != null && config.EventsIncluded.Any())
               ConfigManager.Configuration.HardwareEventFilter = String.Join(",", config.EventsIncluded);
            else
               ConfigManager.Configuration.HardwareEventFilter = null;

            SqliteClient.Connect();

            // The stored record holds the whole posted object as JSON, with lastModifiedTime in
            // UTC.
            var pacsConfigRecord = SqliteClient.Get<AlrorixConfig>("Select * from AlrorixConfig where type = 'pacsConfig'", null).FirstOrDefault();

            if (pacsConfigRecord == null)
            {
               log.Debug(String.Format("Add configuration information to access info.  Cardholder field [{0}] Event Filter [{1}]", config.CardholderIdField, config.EventsIncluded));
               SqliteClient.Insert<AlrorixConfig>(new AlrorixConfig { type = "pacsConfig", config = JsonConvert.SerializeObject(config), lastModifiedTime = DateTime.UtcNow });
            }
            else
            {
               log.Debug(String.Format("Update configuration information for access info. Cardholder field [{0}] Event Filter [{1}]", config.CardholderIdField, config.EventsIncluded));
               pacsConfigRecord.config = JsonConvert.SerializeObject(config);
               pacsConfigRecord.lastModifiedTime = DateTime.UtcNow;
               SqliteClient.Update<AlrorixConfig>(pacsConfigRecord);
            }

         }
         catch (Exception ex)
         {
            return InternalServerError(new Exception("Exception caught processing request", ex));
         }

         return Ok();
      }
   }
}
