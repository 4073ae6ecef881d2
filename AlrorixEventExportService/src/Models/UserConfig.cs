/*
 * Reads the legacy settings section, and the AlrorixPacsConfig element nested in it, from the
 * application configuration file through the ConfigurationSection indexer. Each property reads the
 * attribute named in its ConfigurationProperty, so these names must match the names used in the
 * file. The configuration system converts each value to the property's type before the cast.
 */
using System.Configuration;
using DetriosLib.PacsCmn.Configuration;

namespace Alrorix.EventExport.Service
{
   /// <summary>
   /// The settings section of the old app.config, which the service migrates to the settings file
   /// </summary>
   public class UserConfig : ConfigurationSection
   {
      [ConfigurationProperty("WebServiceUsername")]
      public string WebServiceUsername => (string)this["WebServiceUsername"];

      [ConfigurationProperty("WebServicePassword")]
      public string WebServicePassword => (string)this["WebServicePassword"];

      [ConfigurationProperty("WebServicePort")]
      public int WebServicePort => (int)this["WebServicePort"];

      [ConfigurationProperty("QueryInterval")]
      public int QueryInterval => (int)this["QueryInterval"];

      /// <summary>
      /// A nested element of the section rather than an attribute of it.
      /// </summary>
      [ConfigurationProperty("AlrorixPacsConfig")]
      public AlrorixPacsConfig AlrorixPacsConfig => (AlrorixPacsConfig)this["AlrorixPacsConfig"];
   }

   /// <summary>
   /// The PACS connection and event settings of the legacy file. The password is returned exactly
   /// as it is written there.
   /// </summary>
   public class AlrorixPacsConfig : ConfigurationElement
   {
      [ConfigurationProperty("ApiServer")]
      public string ApiServer => (string)this["ApiServer"];

      [ConfigurationProperty("EventsApiServer")]
      public string EventsApiServer => (string)this["EventsApiServer"];

      [ConfigurationProperty("ApiUsername")]
      public string ApiUsername => (string)this["ApiUsername"];

      [ConfigurationProperty("ApiPassword")]
      public string ApiPassword => (string)this["ApiPassword"];

      [ConfigurationProperty("ApiKey")]
      public string ApiKey => (string)this["ApiKey"];

      [ConfigurationProperty("ClientId")]
      public string ClientId => (string)this["ClientId"];

      /// <summary>
      /// The configuration system converts the attribute text to the enum, so the text must name a
      /// PacsType value for the section to be read.
      /// </summary>
      [ConfigurationProperty("PacsType")]
      public PacsType PacsType => (PacsType)this["PacsType"];

      [ConfigurationProperty("CardholderIdField")]
      public string CardholderIdField => (string)this["CardholderIdField"];

      [ConfigurationProperty("SendAllAccessEvents")]
      public bool SendAllAccessEvents => (bool)this["SendAllAccessEvents"];

      [ConfigurationProperty("CacheCardholders")]
      public bool CacheCardholders => (bool)this["CacheCardholders"];
   }
}
