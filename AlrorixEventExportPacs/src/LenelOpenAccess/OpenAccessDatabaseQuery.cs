namespace Alrorix.EventExport.Pacs.LenelOpenAccess
{
    /// <summary>
    /// Contains queries used to retrieve events from the OpenAccess database
    /// </summary>
    public static class OpenAccessDatabaseQuery
    {
        /// <summary>
        /// Middle teir 'Events' table contains all events in the system, 'Event' table is the primary lookup table to join 'Event' descriptions to the childe tables.
        /// </summary>
        public const string AccessEventQuery = @"
			Select 
				'access' as [type], 
				event_time_utc as arrivalTime, 
				serialnum as eventId, 
				cardnum as badgeId, 
				empId as cardholderId, 
				cast(machine as nvarchar(25))+':'+ cast(devid as nvarchar(25))+':'+cast(inputdevid as nvarchar(25)) as deviceUid, 
				devid as deviceId, 
				machine as panelId, 
				'INBOUND' as direction, 
				GetUtcDate() as receivedTime
			From Events es inner join Event et on es.EVENTTYPE = et.EVTYPEID and es.EVENTID = et.EVID 
			where es.event_time_utc > GetUtcDate()-1 and et.EVDESCR like '%granted%'";

		/// <summary>
		/// Middle teir 'Events' table contains all events in the system, 'Event' table is the primary lookup table to join 'Event' descriptions to the childe tables.
		/// </summary>
		public const string HardwareEventQuery = @"
			Select 
				'safety' as [type], 
				event_time_utc as arrivalTime, 
				serialnum as eventId, 
				cast(machine as nvarchar(25))+':'+ cast(devid as nvarchar(25))+':'+cast(inputdevid as nvarchar(25)) as deviceUid, 
				inputdevid as subdeviceId,
				devid as deviceId, 
				machine as panelId, 
				et.evdescr as eventText,
				GetUtcDate() as receivedTime,
				null as details
			From Events es inner join Event et on es.EVENTTYPE = et.EVTYPEID and es.EVENTID = et.EVID 
			where es.event_time_utc > GetUtcDate()-1 and et.EVDESCR not like '%access%'";
    }
}
