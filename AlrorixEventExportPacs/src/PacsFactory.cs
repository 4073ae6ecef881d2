/*
 * Picks the PACS client for a configuration and hands that configuration to the client's
 * constructor.
 */
using Alrorix.EventExport.Pacs.Ccure9000;
using Alrorix.EventExport.Pacs.Interfaces;
using Alrorix.EventExport.Pacs.LenelOpenAccess;
using DetriosLib.PacsCmn.Configuration;

namespace Alrorix.EventExport.Pacs
{
    /// <summary>
    /// Creates the client of the configured PACS type
    /// </summary>
    public static class PacsFactory
    {
        public static IPacsClient GetClient(PacsApiJsonConfig config)
        {
            if (config.PacsType == PacsType.OpenAccess)
            {
                return new OpenAccessClient(config);
            }
            // Any PacsType other than OpenAccess ends here and gets the CCure client.
            return new CCureClient(config);
        }
    }
}
