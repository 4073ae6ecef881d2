using System;
using Alrorix.EventExport.Pacs.Config;
using Alrorix.EventExport.Pacs.EventListeners;
using Alrorix.EventExport.Pacs.Models;
using System.Collections.Generic;

namespace Alrorix.EventExport.Pacs.Interfaces
{
    /// <summary>
    /// Primary interface specification for PacsClient implementations
    /// </summary>
    public interface IPacsClient : IDisposable
    {
        /// <summary>
        /// Friendly name of the source system
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Custom configuration specific to the source system
        /// </summary>
        ServiceConfiguration Configuration { get; set; }
        /// <summary>
        /// Tests connectivity and authentication to the source system
        /// </summary>
        void ValidateConnection();
        /// <summary>
        /// Disconnects from source system
        /// </summary>
        void Disconnect();
        /// <summary>
        /// Retrieves list of all readers from source system
        /// </summary>
        /// <returns></returns>
        List<AlrorixReader> GetReaders();
        /// <summary>
        /// Retrieves a cache of all cardholders
        /// </summary>
        void CacheCardholders();
        /// <summary>
        /// Retrieves a list of all historic events from the passed date time
        /// </summary>
        /// <param name="startDateUtc"></param>
        /// <returns></returns>
        List<AlrorixAccessEvent> GetAccessEvents(List<AlrorixMaxEventTime> lastAccessEvents = null, DateTime? startDateUtc = null);
        /// <summary>
        /// Retrieves a list of all hardware events from the passed date time
        /// </summary>
        /// <param name="startDateUtc"></param>
        /// <returns></returns>
        List<AlrorixHardwareEvent> GetHardwareEvents(List<AlrorixMaxEventTime> lastHardwareEvents = null, DateTime? startDateUtc = null);
        /// <summary>
        /// Activates the access events listener process
        /// </summary>
        /// <returns></returns>
        string StartAccessEventListener(); 
        /// <summary>
        /// Stops the access event listener process
        /// </summary>
        void StopAccessEventListener();
        /// <summary>
        /// Activates the hardware event listener process
        /// </summary>
        /// <returns></returns>
        string StartHardwareEventListener(); 
        /// <summary>
        /// Stops the hardware event listener process
        /// </summary>
        void StopHardwareEventListener();
        /// <summary>
        /// Raised when an access event is captured
        /// </summary>
        event AccessEventHandler AccessEventReceived;
        /// <summary>
        /// Raised when a hardware event is captured
        /// </summary>
        event HardwareEventHandler HardwareEventReceived;
        /// <summary>
        /// Indicates whether the API is online
        /// </summary>
        bool IsApiOnline { get; set; }
        /// <summary>
        /// Indicates whether the Access Events Listener is online
        /// </summary>
        bool IsAccessEventListenerOnline { get; set; }
        /// <summary>
        /// The last known time when an access event was accepted for processing
        /// </summary>
        DateTime LastAccessEventTime { get; set; }
        /// <summary>
        /// Indicates whether the Hardware Events Listener is online
        /// </summary>
        bool IsHardwareEventListenerOnline { get; set; }
    }
}
