using System;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Role: the levels of the places of the system, from a country down to a site.
    /// </summary>
    public partial class Role
    {
        public enum Level
        {
            SiteCountry = 1,
            SiteCity = 2,
            SiteBuilding = 3,
            SiteFloor = 4,
            Site = 5
        }
    }

    /// <summary>
    /// VNLocation: a place of the system (tblLocation of the users data store) at a level, named by its country,
    /// city, building, floor and its own short name down to its level: "USA \ Springfield \ Lincoln High".
    /// </summary>
    public partial class VNLocation
    {
        private readonly MqCensusSessionCore _session;

        public VNLocation(MqCensusSessionCore session, int id)
        {
            _session = session;
            ID = id;
        }

        public int ID { get; private set; }
        public string ShortName { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string Building { get; set; }
        public string Floor { get; set; }
        public Role.Level Level { get; set; }

        /// <summary>The name of the location down to a level: the names of its levels, the empty ones left out</summary>
        public string GetLocationName(int level)
        {
            // One slot for each level, from country down to site; the location's short name takes
            // the slot of its own Level, which must be 1 to 5.
            string[] names = { Country, City, Building, Floor, null };
            names[(int)Level - 1] = ShortName;
            // Take(level) keeps the levels from the top down to the given one. Empty names are
            // skipped, so no separator is doubled: Country "USA", City "Springfield" and a
            // SiteBuilding named "Lincoln High" give "USA \ Springfield \ Lincoln High" at level
            // 3.
            return string.Join(@" \ ", names.Take(level).Where(n => !string.IsNullOrEmpty(n)));
        }

        /// <summary>Adds the location, unless one of that name is there already; its ID</summary>
        public int Add()
        {
            VNDataStore store = VNLocationCollection.Store(_session);
            string name = VNLocationCollection.Quote(GetLocationName((int)Level));
            // Matched by full name, so the same short name under another city is a new location.
            ID = MqCenUtils.IfNullL(store.ExecuteScalar("SELECT [nID] FROM [tblLocation] WHERE [tName] = " + name));
            if (ID == 0)
            {
                // A new ID is one past the highest in the table.
                ID = MqCenUtils.IfNullL(store.ExecuteScalar("SELECT MAX([nID]) FROM [tblLocation]")) + 1;
                store.ExecuteNonQuery("INSERT INTO [tblLocation] ([nID], [tName], [tShortName], [nLevel]) VALUES (" + ID + ", " + name + ", "
                    + VNLocationCollection.Quote(ShortName) + ", " + (int)Level + ")");
            }
            return ID;
        }
    }

    /// <summary>
    /// VNLocationCollection: the locations of the system.
    /// </summary>
    public partial class VNLocationCollection
    {
        private readonly MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
        }

        internal static VNDataStore Store(MqCensusSessionCore session)
        {
            return session.Projects.GetUsersProject().DataStore(VNDataStore.DataStoreType.Users);
        }

        internal static string Quote(string value)
        {
            return VNString.SurroundSingleQuote((value ?? "").Replace("'", "''"));
        }

        /// <summary>The first location (by ID) whose full name or short name is the key; null when there is none</summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            // Matches either name; ordered by nID, so the lowest ID wins when several match.
            DataTable found = Store(_session).ExecuteQuery("SELECT [nID], [tName], [tShortName], [nLevel] FROM [tblLocation] WHERE [tName] = " + Quote(key)
                + " OR [tShortName] = " + Quote(key) + " ORDER BY [nID]").Tables[0];
            if (found.Rows.Count == 0)
                return null;
            // The names of its levels above its own, from its full name
            string[] names = MqCenUtils.IfNull(found.Rows[0]["tName"]).Split(new[] { @" \ " }, StringSplitOptions.None);
            // Empty levels were left out of the name, so the parts fill the slots from Country
            // down in order, and the last part, the location itself, never fills one. "USA \
            // Springfield \ Lincoln High" sets Country and City and leaves Building and Floor
            // null.
            return new VNLocation(_session, MqCenUtils.IfNullL(found.Rows[0]["nID"]))
            {
                ShortName = MqCenUtils.IfNull(found.Rows[0]["tShortName"]),
                Level = (Role.Level)MqCenUtils.IfNullL(found.Rows[0]["nLevel"]),
                Country = names.Length > 1 ? names[0] : null,
                City = names.Length > 2 ? names[1] : null,
                Building = names.Length > 3 ? names[2] : null,
                Floor = names.Length > 4 ? names[3] : null
            };
        }
    }
}
