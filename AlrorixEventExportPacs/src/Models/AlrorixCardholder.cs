/*
 * One Cardholder table row, with the SQL that writes it; each @ name binds to the property of the
 * same name.
 */
using System;

namespace Alrorix.EventExport.Pacs.Models
{
    /// <summary>
    /// A cached cardholder: the PACS internal id and the configured cardholder id field's value
    /// </summary>
    public class AlrorixCardholder
    {
        public const string INSERT_STATEMENT = "insert into Cardholder (AlrorixCardholderId, InternalCardholderId, LastModifiedTime) values (@AlrorixCardholderId, @InternalCardholderId, @LastModifiedTime)";
        /// <summary>
        /// Update and delete match on ID, so the record must first be read from the table. A new
        /// record's ID of 0 matches no autoincrement row.
        /// </summary>
        public const string UPDATE_STATEMENT = "update Cardholder set AlrorixCardholderId = @AlrorixCardholderId, InternalCardholderId = @InternalCardholderId, LastModifiedTime = @LastModifiedTime where ID = @ID";
        public const string DELETE_STATEMENT = "delete from Cardholder where ID = @ID";

        public long ID { get; set; }
        public string AlrorixCardholderId { get; set; }
        public string InternalCardholderId { get; set; }
        public DateTime LastModifiedTime { get; set; }
    }
}
