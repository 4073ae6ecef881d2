// Stand-in for Swashbuckle.Core (Swagger for ASP.NET Web API), which no registry here serves. Not
// the maker's code: only the members that this project calls. It writes a Swagger 2.0 document
// of the Web API's actions at swagger/docs/{apiVersion}, with the summaries of the XML comments
// file, and a plain page at swagger/ui/index that lists the operations and tries the GET ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Swashbuckle.Swagger;
using Swashbuckle.Swagger.Annotations;

namespace Swashbuckle.Swagger
{
    /// <summary>
    /// Empty in this stub, so document filters get a fresh instance that can build no schemas; in
    /// Swashbuckle this class generates the schemas of the API's types.
    /// </summary>
    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }

    public class SchemaRegistry
    {
    }

    public class SwaggerDocument
    {
        public string swagger = "2.0";
        public JObject info;
        public string basePath;
        public JObject paths = new JObject();
        public JObject securityDefinitions;
        public IList<IDictionary<string, IEnumerable<string>>> security;
    }
}

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute(HttpStatusCode statusCode, string description = null, Type type = null) : Attribute
    {
        public int StatusCode => (int)statusCode;
        public string Description => description;
        public Type Type => type;
    }
}

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            var docsConfig = new SwaggerDocsConfig();
            configure(docsConfig);
            config.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerDocsHandler(config, docsConfig));
            return new SwaggerEnabledConfiguration(config);
        }
    }

    public class SwaggerEnabledConfiguration(HttpConfiguration config)
    {
        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure = null)
        {
            // The callback gets a throwaway SwaggerUiConfig, so every UI setting is ignored, and
            // only swagger/ui/index is routed; Swashbuckle applies the settings and serves its
            // swagger-ui files.
            configure?.Invoke(new SwaggerUiConfig());
            config.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, new SwaggerUiHandler());
        }
    }

    public class SwaggerUiConfig
    {
    }

    public class BasicAuthSchemeBuilder
    {
        internal string description;

        public BasicAuthSchemeBuilder Description(string text)
        {
            description = text;
            return this;
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version;
        internal string Title;
        internal string XmlCommentsPath;
        internal Dictionary<string, BasicAuthSchemeBuilder> BasicAuthSchemes = new();
        internal List<IDocumentFilter> DocumentFilters = new();

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void IncludeXmlComments(string path)
        {
            XmlCommentsPath = path;
        }

        public BasicAuthSchemeBuilder BasicAuth(string name)
        {
            return BasicAuthSchemes[name] = new BasicAuthSchemeBuilder();
        }

        public void DocumentFilter<T>() where T : IDocumentFilter, new()
        {
            DocumentFilters.Add(new T());
        }
    }

    internal class SwaggerDocsHandler(HttpConfiguration config, SwaggerDocsConfig docsConfig) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            IApiExplorer explorer = config.Services.GetApiExplorer();
            var document = new SwaggerDocument
            {
                info = new JObject { ["version"] = docsConfig.Version, ["title"] = docsConfig.Title },
                basePath = request.GetRequestContext().VirtualPathRoot,
                securityDefinitions = new JObject(docsConfig.BasicAuthSchemes.Select(s => new JProperty(s.Key, new JObject { ["type"] = "basic", ["description"] = s.Value.description })))
            };
            Dictionary<string, string> summaries = File.Exists(docsConfig.XmlCommentsPath)
                ? XDocument.Load(docsConfig.XmlCommentsPath).Descendants("member").ToDictionary(m => (string)m.Attribute("name"), m => ((string)m.Element("summary"))?.Trim())
                : new Dictionary<string, string>();
            foreach (ApiDescription api in explorer.ApiDescriptions)
            {
                string path = "/" + api.RelativePath.Split('?')[0];
                JObject pathItem = (JObject)(document.paths[path] ??= new JObject());
                var controller = api.ActionDescriptor.ControllerDescriptor;
                // The summary comes from the controller type's T: entry, so all actions of one
                // controller share it; Swashbuckle takes an operation's summary from the action
                // method's own entry.
                summaries.TryGetValue("T:" + controller.ControllerType.FullName, out string summary);
                var responses = new JObject { ["200"] = new JObject { ["description"] = "OK" } };
                foreach (var response in api.ActionDescriptor.GetCustomAttributes<SwaggerResponseAttribute>())
                {
                    responses[response.StatusCode.ToString()] = new JObject { ["description"] = response.Description };
                }
                // Parameters are listed only as body or query, with no type or schema, so route
                // parameters also show as query; Swashbuckle marks them as path and describes
                // their types.
                pathItem[api.HttpMethod.Method.ToLowerInvariant()] = new JObject
                {
                    ["tags"] = new JArray(controller.ControllerName),
                    ["summary"] = summary,
                    ["parameters"] = new JArray(api.ParameterDescriptions.Select(p => new JObject
                    {
                        ["name"] = p.Name,
                        ["in"] = p.Source == ApiParameterSource.FromBody ? "body" : "query",
                        ["required"] = !p.ParameterDescriptor.IsOptional
                    })),
                    ["responses"] = responses
                };
            }
            foreach (IDocumentFilter filter in docsConfig.DocumentFilters)
            {
                filter.Apply(document, new SchemaRegistry(), explorer);
            }
            string json = JsonConvert.SerializeObject(document, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    internal class SwaggerUiHandler : HttpMessageHandler
    {
        /// <summary>
        /// The page always loads ../docs/v1, whatever version SingleApiVersion set, and can try
        /// only GET operations, unlike swagger-ui.
        /// </summary>
        private const string Page = @"<!DOCTYPE html>
<html><head><meta charset='utf-8'><title>API</title></head>
<body>
<h1 id='title'>API</h1>
<p>User <input id='user'> Password <input id='password' type='password'></p>
<div id='operations'></div>
<pre id='result'></pre>
<script>
fetch('../docs/v1').then(r => r.json()).then(doc => {
  document.getElementById('title').textContent = doc.info.title;
  const list = document.getElementById('operations');
  for (const [path, item] of Object.entries(doc.paths)) {
    for (const [method, op] of Object.entries(item)) {
      const row = document.createElement('p');
      row.textContent = method.toUpperCase() + ' ' + path + ' ' + (op.summary || '') + ' ';
      if (method === 'get') {
        const button = document.createElement('button');
        button.textContent = 'Try';
        button.onclick = () => fetch(doc.basePath.replace(/\/$/, '') + path, { headers: { Authorization: 'Basic ' + btoa(document.getElementById('user').value + ':' + document.getElementById('password').value) } })
          .then(r => r.text().then(t => document.getElementById('result').textContent = r.status + '\n' + t));
        row.appendChild(button);
      }
      list.appendChild(row);
    }
  }
});
</script>
</body></html>";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(Page, Encoding.UTF8, "text/html") });
        }
    }
}
