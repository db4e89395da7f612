using System.Linq;
using System.Web.Http;
using System;
using RallaRen.Search.WebApp;
using Swashbuckle.Application;

namespace RallaRen.Search.WebApp
{
    /// <summary>
    /// Enables Swagger docs and UI with schema ids that stay unique across namespaces and generic
    /// arguments.
    /// </summary>
    public class SwaggerConfig
    {
        public static void Register()
        {
            var assembly = typeof(SwaggerConfig).Assembly;
            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                {
                    c.SingleApiVersion("v1", "RallaRen.Search.WebApp");
                    c.SchemaId(type =>
                    {
                        if (type == null) return "Null_Type";

                        // Non-generic types use the full name, so types with the same short name
                        // in different namespaces do not clash.
                        if (!type.IsGenericType)
                        {
                            return type.FullName ?? type.Name;
                        }

                        // For generic types, create a unique name
                        try
                        {
                            var typeName = type.Name;
                            // Remove the `1 suffix if present
                            if (typeName.Contains("`"))
                            {
                                // Drops the arity suffix, so "Dictionary`2" becomes "Dictionary".
                                typeName = typeName.Substring(0, typeName.IndexOf('`'));
                            }

                            var typeParams = type.GetGenericArguments();
                            if (typeParams != null && typeParams.Length > 0)
                            {
                                var paramNames = typeParams.Select(t => t?.Name ?? "Unknown").ToArray();
                                // Example: List<Foo> in System.Collections.Generic becomes
                                // "System.Collections.Generic.ListOfFoo"; Dictionary<string,int>
                                // becomes "...DictionaryOfStringAndInt32".
                                return $"{type.Namespace}.{typeName}Of{string.Join("And", paramNames)}";
                            }

                            return type.FullName ?? $"{type.Namespace}.{type.Name}";
                        }
                        catch
                        {
                            // More defensive fallback
                            return type.FullName ?? type.Name ?? "Unknown_Type";
                        }
                    });
                })
                .EnableSwaggerUi(c =>
                {
                });
        }
    }
}
