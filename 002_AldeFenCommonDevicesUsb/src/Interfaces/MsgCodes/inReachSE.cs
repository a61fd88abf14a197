/*
 * Describes the tables a device holds as a static list of TableInfo rows, one per table and schema
 * version. Each row carries a numeric table ID and a name taken from TableNames. DeviceManager
 * looks rows up by name to get the ID it sends, and callers pass a row's ID and Version when
 * reading or writing a table.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    public class inReachSE
    {
        /// <summary>
        /// One schema version of one table: the ID byte sent to the device, the name matched by
        /// lookups, the version byte, and the column header as comma-separated quoted names, or
        /// null where none is given.
        /// </summary>
        public class TableInfo
        {
            public byte TableID;
            public string Name;
            public byte Version;
            public string Columns;
        }

        /// <summary>
        /// Rows for the same table share ID and Name and differ in Version and Columns, listed
        /// oldest first; for example, Contacts has versions 1, 2 and 3, where 2 adds "Synced" and 3
        /// adds "IMEI". A lookup by name with First returns the lowest listed version, which still
        /// yields the right ID because every version of a table carries the same one.
        /// MessageThreads, Conversations and Words have null Columns, so code reading Columns must
        /// handle null. The array is public, static and writable, so any code can replace it or its
        /// rows.
        /// </summary>
        public static TableInfo[] Tables = 
        {
            new TableInfo()
            { TableID = (byte)TableNames.Contacts, Name = TableNames.Contacts.ToString(),
                Version = 1, Columns = "\"ID\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\""},

            new TableInfo()
            { TableID = (byte)TableNames.Contacts, Name = TableNames.Contacts.ToString(), 
                Version = 2, Columns = "\"ID\",\"Synced\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\""},

            new TableInfo()
            { TableID = (byte)TableNames.Contacts, Name = TableNames.Contacts.ToString(), 
                Version = 3, Columns = "\"ID\",\"Synced\",\"First Name\",\"Last Name\",\"Organization\",\"Email\",\"Phone\",\"inReach Address\",\"IMEI\""},

            new TableInfo()
            { TableID = (byte)TableNames.TrackPoints, Name = TableNames.TrackPoints.ToString(), 
                Version = 1, Columns = "\"ID\",\"Created\",\"Elevation\",\"Latitude\",\"Longitude\",\"Speed\",\"Course\",\"GPS Status\",\"Point Type\""},

            new TableInfo()
            { TableID = (byte)TableNames.Messages, Name = TableNames.Messages.ToString(), 
                Version = 2, Columns = 
                    "\"ID\",\"GUID\",\"Created\",\"Received\",\"Elevation\",\"Latitude\",\"Longitude\",\"Speed\",\"Course\",\"GPS Status\",\"Message Type\",\"Sent to Iridium\",\"Delivered to App\",\"Sent by App\",\"Send Failed\",\"Waiting for GPS\",\"Address\",\"Message\""},

            new TableInfo()
            { TableID = (byte)TableNames.Messages, Name = TableNames.Messages.ToString(), 
                Version = 3, Columns = 
                    "\"ID\",\"GUID\",\"Created\",\"Received\",\"Elevation\",\"Latitude\",\"Longitude\",\"Speed\",\"Course\",\"GPS Status\",\"Message Type\",\"Sent to Iridium\",\"Delivered to App\",\"Sent by App\",\"Send Failed\",\"Waiting for GPS\",\"Encrypted\",\"Address\",\"Message\""},

            new TableInfo()
            { TableID = (byte)TableNames.MessageThreads, Name = TableNames.MessageThreads.ToString(), 
                Version = 2, Columns = null},

            new TableInfo()
            { TableID = (byte)TableNames.Conversations, Name = TableNames.Conversations.ToString(), 
                Version = 1, Columns = null},

            new TableInfo()
            { TableID = (byte)TableNames.Words, Name = TableNames.Words.ToString(), 
                Version = 1, Columns = null},

            new TableInfo()
            { TableID = (byte)TableNames.Settings, Name = TableNames.Settings.ToString(), 
                Version = 1, Columns = "\"ID\",\"Current Value\",\"Default Value\""},

            new TableInfo()
            { TableID = (byte)TableNames.Configuration, Name = TableNames.Configuration.ToString(), 
                Version = 1, Columns = "\"ID\",\"Value1\",\"Value2\",\"Value3\",\"Value4\",\"Value5\",\"Value6\",\"Value7\",\"Value8\",\"Value9\""},

            new TableInfo()
            { TableID = (byte) TableNames.SyncData, Name = TableNames.SyncData.ToString(), 
                Version = 1, Columns = "\"ID\",\"Type\",\"ShortCode\",\"Value\""},                

            new TableInfo()
            { TableID = (byte) TableNames.EventLog, Name = TableNames.EventLog.ToString(), 
                Version = 1, Columns = "\"ID\",\"Type\",\"Time\",\"Message\""},  

            new TableInfo()
            { TableID = 12, Name = TableNames.Forms.ToString(), 
                Version = 1, Columns = "\"ID\",\"Title\",\"Destination\",\"Prefix\",\"Delimiter\""},                     

            new TableInfo()
            { TableID = 13, Name = TableNames.FormFields.ToString(), 
                Version = 1, Columns = "\"ID\",\"FormID\",\"Type\",\"Min\",\"Max\",\"Required\",\"Name\",\"DefaultValue\",\"PickList\""},

            new TableInfo()
            { TableID = 14, Name = TableNames.Waypoints.ToString(), 
                Version = 1, Columns = "\"ID\",\"Symbol\",\"Latitude\",\"Longitude\",\"Created\",\"Updated\",\"Name\""},

            new TableInfo()
            { TableID = 14, Name = TableNames.Waypoints.ToString(), 
                Version = 2, Columns = "\"ID\",\"SyncState\",\"Symbol\",\"Latitude\",\"Longitude\",\"Created\",\"Updated\",\"Name\""},

            new TableInfo()
            { TableID = 14, Name = TableNames.Waypoints.ToString(), 
                Version = 3, Columns = "\"ID\",\"SyncState\",\"Hidden\",\"Symbol\",\"Latitude\",\"Longitude\",\"Created\",\"Updated\",\"Name\""},

            new TableInfo()
            { TableID = 15, Name = TableNames.TrackBlocks.ToString(), 
                Version = 5, Columns = 
                    "\"TrackID\",\"Level\",\"FragmentID\",\"North\",\"West\",\"South\",\"East\",\"Lat\",\"Lon\",\"Time\",\"Elevation\",\"Speed\",\"TimeBytes\",\"LatBytes\",\"LatScale\",\"LonBytes\",\"LonScale\",\"ElevBytes\",\"ElevScale\",\"SpeedBytes\",\"SpeedScale\",\"IndexOfFirstPointInParent\",\"NextFragmentID\",\"DataBlock\""},

            new TableInfo()
            { TableID = 16, Name = TableNames.Routes.ToString(), 
                Version = 1, Columns = 
                    "\"RouteID\",\"TrackID\",\"Created\",\"Updated\",\"Color\",\"BorderColor\",\"Deleted\",\"VisibleOnMap\",\"Name\""},
        };
        /// <summary>
        /// Table names; each row's Name is the member's ToString, so renaming a member changes what
        /// lookups must match. For Contacts through EventLog the row ID is the member cast to byte.
        /// </summary>
        public enum TableNames
        {
            /// <summary>
            /// Has no row in Tables, so a name lookup for it finds nothing and First throws.
            /// </summary>
            Unknown = 0,
            Contacts = 1,
            TrackPoints = 2,
            Messages = 3,
            MessageThreads = 4,
            Conversations = 5,
            Words = 6,
            Settings = 7,
            Configuration = 8,
            SyncData = 9,
            EventLog = 10,
            /// <summary>
            /// From Forms onward the row IDs are literals one above the enum value: Forms is 11
            /// here but its row uses 12, FormFields 12 against 13, Waypoints 13 against 14,
            /// TrackBlocks 14 against 15, Routes 15 against 16. Casting these members to byte does
            /// not give the row's ID, so look the ID up in Tables by name.
            /// </summary>
            Forms = 11,
	        FormFields = 12,
	        Waypoints = 13,
	        TrackBlocks = 14,
            Routes = 15
        }

    }
}
