/*
 * Marks the whole generated Swagger document as requiring a security scheme named "basic" with no
 * scopes, so the described operations show that requirement.
 */
using System.Collections.Generic;
using System.Web.Http.Description;

namespace Alrorix.EventExport.Service.Authentication
{
   public class BasicAuthDocumentFilter : Swashbuckle.Swagger.IDocumentFilter
   {
      public void Apply(Swashbuckle.Swagger.SwaggerDocument swaggerDoc, Swashbuckle.Swagger.SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
      {
         swaggerDoc.security = new List<IDictionary<string, IEnumerable<string>>> {new Dictionary<string, IEnumerable<string>>{{"basic", new List<string>()}}};
      }
   }
}
