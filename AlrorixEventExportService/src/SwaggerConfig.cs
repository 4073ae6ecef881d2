/*
 * Enables Swagger document generation and its browsable UI on the global Web API configuration,
 * under a single API version, "v1".
 */
using System.Reflection;
using System.Web.Http;
using Swashbuckle.Application;

namespace Alrorix.EventExport.Service
{

    /// <summary>
    /// Adds swagger support for the REST interface
    /// </summary>
    public static class SwaggerConfig
    {
        public static void Register()
        {
            GlobalConfiguration.Configuration.EnableSwagger(c =>
            {
                c.SingleApiVersion("v1", "Alrorix");
            })
            .EnableSwaggerUi(c =>
            {
            });
        }
    }
}
