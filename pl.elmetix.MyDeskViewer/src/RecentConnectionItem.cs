/*
 * Defines two forms of a recent-connection entry: an internal class with settable properties and a
 * public immutable positional record holding a password field.
 */
using pl.elmetix;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pl.elmetix.MyDeskViewer
{
    internal sealed class StoredRecentConnection
    {
        /// <summary>
        /// Text properties default to empty strings, so a new instance starts without nulls.
        /// </summary>
        public string MachineId { get; set; } = "";
        public string UserMachine { get; set; } = "";
        public string PasswordProtected { get; set; } = "";
        public DateTime ConnectedUtc { get; set; }
    }

    public sealed record RecentConnectionItem(
        string MachineId,
        string Password,
        string UserMachine,
        DateTime ConnectedUtc
    );
}
