/*
 * Converts CCure access, journal, status-change and door objects into the Alrorix event and reader
 * models through extension methods. Each single-item mapper copies identifiers and timestamps from
 * its source, stamps ReceivedTime with the current UTC clock, and sets unmapped panel, subdevice,
 * device or reader ids to empty strings. The list mappers walk their input and call the matching
 * single-item mapper for each element, with journal events first filtered down to state-change
 * entries.
 */
using DetriosLib.CCure;
using Alrorix.EventExport.Pacs.Models;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using log4net;
using Dapper;
using System;

namespace Alrorix.EventExport.Pacs.Ccure9000
{
    /// <summary>
    /// Helper method to map event models between various systems
    /// </summary>
    internal static class Extensions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Maps access event from CCure to alrorix event model
        /// </summary>
        /// <param name="inEvent"></param>
        /// <param name="cardholderId"></param>
        /// <returns></returns>
        internal static AlrorixAccessEvent GetAlrorixAccessEvent(this HistoricAccessEvent inEvent, string cardholderId = "")
        {
            AlrorixAccessEvent retVal = new AlrorixAccessEvent();
            retVal.EventId = inEvent.GUID;
            retVal.ArrivalTime = inEvent.UtcTime;
            retVal.BadgeId = inEvent.BadgeId;
            retVal.ReceivedTime = System.DateTime.UtcNow;
            // A non-empty cardholderId overrides the event's own personnel GUID; passing nothing
            // or an empty string falls back to inEvent.PersonnelGuid.
            retVal.CardholderId = string.IsNullOrEmpty(cardholderId) ? inEvent.PersonnelGuid : cardholderId;
            retVal.DeviceUid = inEvent.DoorGuid;
            // Device and panel ids are set to empty strings rather than left at their default, so
            // consumers receive a non-null value.
            retVal.DeviceId = string.Empty;
            retVal.PanelId = string.Empty;

            // Direction is stored as the enum name text, so In becomes "INBOUND", Out becomes
            // "OUTBOUND", and any other AccessDirection value becomes "NOTDEFINED".
            switch (inEvent.Direction)
            {
                case AccessDirection.In:
                    retVal.Direction = AlrorixAccessDirection.INBOUND.ToString();
                    break;
                case AccessDirection.Out:
                    retVal.Direction = AlrorixAccessDirection.OUTBOUND.ToString();
                    break;
                default:
                    retVal.Direction = AlrorixAccessDirection.NOTDEFINED.ToString();
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Maps access event from CCure to alrorix event model
        /// </summary>
        /// <param name="inEvent"></param>
        /// <param name="cardholderId"></param>
        /// <returns></returns>
        internal static AlrorixAccessEvent GetAlrorixAccessEvent(this AccessEvent inEvent, string cardholderId = "")
        {
            AlrorixAccessEvent retVal = new AlrorixAccessEvent();
            // Same mapping as the HistoricAccessEvent overload, except that the event id comes
            // from EventUId instead of GUID.
            retVal.EventId = inEvent.EventUId;
            retVal.ArrivalTime = inEvent.UtcTime;
            retVal.BadgeId = inEvent.BadgeId;
            retVal.ReceivedTime = System.DateTime.UtcNow;
            retVal.CardholderId = string.IsNullOrEmpty(cardholderId) ? inEvent.PersonnelGuid : cardholderId;
            retVal.DeviceUid = inEvent.DoorGuid;
            retVal.DeviceId = string.Empty;
            retVal.PanelId = string.Empty;

            switch (inEvent.Direction)
            {
                case AccessDirection.In:
                    retVal.Direction = AlrorixAccessDirection.INBOUND.ToString();
                    break;
                case AccessDirection.Out:
                    retVal.Direction = AlrorixAccessDirection.OUTBOUND.ToString();
                    break;
                default:
                    retVal.Direction = AlrorixAccessDirection.NOTDEFINED.ToString();
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Maps hardware events from CCure to alrorix event model
        /// </summary>
        /// <param name="inEvents"></param>
        /// <returns></returns>
        internal static List<AlrorixHardwareEvent> GetAlrorixHardwareEventList(this List<JournalEvent> inEvents)
        {
            List<AlrorixHardwareEvent> retVal = new List<AlrorixHardwareEvent>();

            // Only journal entries whose Description equals "ObjectChangedState", ignoring case
            // and culture, are converted and all others are dropped; an input of five entries with
            // two matches yields a list of two.
            foreach (JournalEvent evt in inEvents.Where(i => string.Equals(i.Description, "ObjectChangedState", StringComparison.InvariantCultureIgnoreCase)))
            {
                retVal.Add(evt.GetAlrorixHardwareEvent());
            }

            return retVal;
        }

        internal static AlrorixHardwareEvent GetAlrorixHardwareEvent(this JournalEvent inEvent)
        {
            AlrorixHardwareEvent retVal = new AlrorixHardwareEvent();

            // The journal's primary object identity fills both DeviceUid and DeviceId, so the two
            // fields always hold the same value for journal-sourced events.
            retVal.DeviceUid = inEvent.PrimaryObjectIdentity;
            retVal.DeviceId = inEvent.PrimaryObjectIdentity;
            retVal.PanelId = string.Empty;
            retVal.SubdeviceId = string.Empty;
            retVal.EventText = inEvent.EventText;
            retVal.EventId = inEvent.GUID;
            retVal.ArrivalTime = inEvent.MessageUTC;
            retVal.ReceivedTime = System.DateTime.UtcNow;

            // The four detail keys match those written by the StatusChangeEvent overload; journal
            // entries supply no communication status, so that key holds an empty string.
            retVal.AdditionalDetails = new Dictionary<string, object>();
            retVal.AdditionalDetails.Add("CommunicataionStatus", "");
            retVal.AdditionalDetails.Add("Description", inEvent.Description);
            retVal.AdditionalDetails.Add("ClassType", inEvent.ClassType);
            retVal.AdditionalDetails.Add("Device", inEvent.Name);

            return retVal;
        }

        internal static AlrorixHardwareEvent GetAlrorixHardwareEvent(this StatusChangeEvent inEvent)
        {
            // Unlike the journal mapper, the event id is a fresh GUID generated on every call, so
            // mapping the same status change twice yields two different ids.
            AlrorixHardwareEvent retVal = new AlrorixHardwareEvent()
            {
                DeviceUid = inEvent.DeviceUId,
                DeviceId = inEvent.DeviceId,
                PanelId = string.Empty,
                SubdeviceId = string.Empty,
                EventText = inEvent.EventText,
                EventId = System.Guid.NewGuid().ToString(),
                ArrivalTime = inEvent.UtcTime,
                ReceivedTime = System.DateTime.UtcNow,
                AdditionalDetails = new Dictionary<string, object>()
            };

            retVal.AdditionalDetails.Add("CommunicataionStatus", inEvent.CommunicationStatus.ToString());
            retVal.AdditionalDetails.Add("Description", inEvent.Description);
            // The first message object, if any, supplies the class type and device name; when
            // there are no message objects the null-conditional stores null under both keys.
            retVal.AdditionalDetails.Add("ClassType", inEvent.Notification.MessageObjects.FirstOrDefault()?.ClassType);
            retVal.AdditionalDetails.Add("Device", inEvent.Notification.MessageObjects.FirstOrDefault()?.Name);

            return retVal;
        }

        internal static List<AlrorixReader> GetAlrorixReaderList(this List<Door> inDoors)
        {
            List<AlrorixReader> retVal = new List<AlrorixReader>();

            // Each door becomes one reader, in input order.
            foreach(Door door in inDoors)
            {
                retVal.Add(door.GetAlrorixReader());
            }

            return retVal;
        }

        internal static AlrorixReader GetAlrorixReader(this Door inDoor)
        {
            // The door GUID becomes the reader's device uid and the door name its description,
            // while panel and reader ids are left empty.
            return new AlrorixReader()
            {
                DeviceUid = inDoor.GUID,
                Description = inDoor.Name,
                PanelId = string.Empty,
                ReaderId = string.Empty
            };
        }
    }
}
