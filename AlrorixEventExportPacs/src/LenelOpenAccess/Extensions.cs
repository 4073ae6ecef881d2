/*
 * Converts Lenel OpenAccess readers and events into the program's Alrorix reader, access-event and
 * hardware-event models through extension methods. Readers and both event sources (live
 * OaHardwareEvent and stored Lnl_LoggedEvent) get a DeviceUid in the same "panel_device" form.
 * Each event conversion takes ArrivalTime from the source event's UtcTime and stamps ReceivedTime
 * with the current UTC clock at the moment of conversion.
 */
using Alrorix.EventExport.Pacs.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using Dapper;
using DetriosLib.LnlOpenAccess;
using Microsoft.Data.Sqlite;
using Flurl.Http;

namespace Alrorix.EventExport.Pacs.LenelOpenAccess
{
	public static class Extensions
	{
		#region Convert Lenel Objects To Alrorix Objects

		/// <summary>
		/// DeviceUid joins panel and reader ids with an underscore, so PanelID 3 and ReaderID 7
		/// give "3_7".
		/// </summary>
		public static AlrorixReader GetReader(this Lnl_Reader lnlReader)
		{
			return new AlrorixReader
			{
				Description = lnlReader.Name,
				DeviceUid = $"{lnlReader.PanelID}_{lnlReader.ReaderID}",
				ReaderId = lnlReader.ReaderID,
				PanelId = lnlReader.PanelID
			};
		}

		/// <summary>
		/// Returns one reader per input in the same order; an empty list gives an empty list.
		/// </summary>
		public static List<AlrorixReader> GetReaders(this List<Lnl_Reader> lnl_Readers)
		{
			var Readers = new List<AlrorixReader>();
			foreach (var reader in lnl_Readers)
            {
				Readers.Add(reader.GetReader());
            }
			return Readers;
		}

		/// <summary>
		/// DeviceUid is built from controller_id and device_id, while the DeviceId and PanelId
		/// fields come from the separate DeviceId and PanelId properties. CardholderId is an empty
		/// string unless the caller passes one.
		/// </summary>
		public static AlrorixAccessEvent GetAccessEvent(this OaHardwareEvent lnlEvent, string cardholderId = "")
        {
			return new AlrorixAccessEvent()
			{
				ArrivalTime = lnlEvent.UtcTime,
				EventId = lnlEvent.serial_number.ToString(),
				BadgeId = lnlEvent.badge_id.ToString(),
				DeviceUid = $"{lnlEvent.controller_id}_{lnlEvent.device_id}",
				DeviceId = lnlEvent.DeviceId.ToString(),
				PanelId = lnlEvent.PanelId.ToString(),
				ReceivedTime = DateTime.UtcNow,
				CardholderId = cardholderId
			};
		}

		/// <summary>
		/// Unlike the live-event overload, the cardholder id must be supplied here, and BadgeId
		/// comes from CardNumber.
		/// </summary>
		public static AlrorixAccessEvent GetAccessEvent(this Lnl_LoggedEvent lnlEvent, string cardholderId)
		{
			return new AlrorixAccessEvent()
			{
				ArrivalTime = lnlEvent.UtcTime,
				EventId = lnlEvent.SerialNumber.ToString(),
				BadgeId = lnlEvent.CardNumber.ToString(),
				DeviceUid = $"{lnlEvent.PanelId}_{lnlEvent.DeviceId}",
				DeviceId = lnlEvent.DeviceId.ToString(),
				PanelId = lnlEvent.PanelId.ToString(),
				ReceivedTime = DateTime.UtcNow,
				CardholderId = cardholderId
			};
		}

		/// <summary>
		/// AdditionalDetails carries the raw event fields under fixed keys; TroubleCode is always
		/// -1, and Class holds the caller's eventTypeText, empty by default.
		/// </summary>
		public static AlrorixHardwareEvent GetHardwareEvent(this OaHardwareEvent lnlEvent, string eventTypeText = "")
		{
			return new AlrorixHardwareEvent()
			{
				ArrivalTime = lnlEvent.UtcTime,
				ReceivedTime = DateTime.UtcNow,
				EventId = lnlEvent.serial_number.ToString(),
				DeviceUid = $"{lnlEvent.controller_id}_{lnlEvent.device_id}",
				EventText = lnlEvent.Description,
				SubdeviceId = lnlEvent.subdevice_id.ToString(),
				DeviceId = lnlEvent.device_id.ToString(),
				PanelId = lnlEvent.PanelId.ToString(),
				AdditionalDetails = new Dictionary<string, object>
				{
					{ "CommServerHostName", lnlEvent.source },
					{ "Description", lnlEvent.Description },
					{ "DeviceID", lnlEvent.device_id },
					{ "EventText", lnlEvent.EventText },
					{ "PanelID", lnlEvent.controller_id },
					{ "SecondaryDeviceID", lnlEvent.SecondaryDeviceId },
					{ "SegmentID", lnlEvent.segment_id },
					{ "SerialNumber", lnlEvent.serial_number },
					{ "SubType", lnlEvent.event_subtype },
					{ "Time", lnlEvent.Time },
					{ "TIME_CREATED", lnlEvent.timestamp },
					{ "TroubleCode", -1 },
					{ "Type", lnlEvent.Type },
					{ "Class", eventTypeText }
				}
			};
		}

		/// <summary>
		/// Fills the same AdditionalDetails keys as the live-event overload, but CommServerHostName
		/// is empty, SubdeviceId comes from SecondaryDeviceId, and TIME_CREATED repeats Time.
		/// </summary>
		public static AlrorixHardwareEvent GetHardwareEvent(this Lnl_LoggedEvent lnlEvent, string eventTypeText = "")
		{
			return new AlrorixHardwareEvent()
			{
				ArrivalTime = lnlEvent.UtcTime,
				ReceivedTime = DateTime.UtcNow,
				EventId = lnlEvent.SerialNumber.ToString(),
				DeviceUid = $"{lnlEvent.PanelId}_{lnlEvent.DeviceId}",
				EventText = lnlEvent.Description,
				SubdeviceId = lnlEvent.SecondaryDeviceId.ToString(),
				DeviceId = lnlEvent.DeviceId.ToString(),
				PanelId = lnlEvent.PanelId.ToString(),
				AdditionalDetails = new Dictionary<string, object>
				{
					{ "CommServerHostName", "" },
					{ "Description", lnlEvent.Description },
					{ "DeviceID", lnlEvent.DeviceId },
					{ "EventText", lnlEvent.EventText },
					{ "PanelID", lnlEvent.PanelId },
					{ "SecondaryDeviceID", lnlEvent.SecondaryDeviceId },
					{ "SegmentID", lnlEvent.SegmentId },
					{ "SerialNumber", lnlEvent.SerialNumber },
					{ "SubType", lnlEvent.SubType },
					{ "Time", lnlEvent.Time },
					{ "TIME_CREATED", lnlEvent.Time },
					{ "TroubleCode", -1 },
					{ "Type", lnlEvent.Type },
					{ "Class", eventTypeText }
				}
			};
		}

		#endregion

		/// <summary>
		/// string.Contains with a comparison, which .NET Framework lacks
		/// </summary>
		public static bool Contains(this string text, string value, StringComparison comparison)
		{
			// An empty value is found at index 0, so it counts as contained; a null value throws.
			return text.IndexOf(value, comparison) >= 0;
		}

		/// <summary>
		/// Logger named after this class's type.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}

}
