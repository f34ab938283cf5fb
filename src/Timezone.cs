/*
 * Builds, once, a fixed table that pairs each listed Windows time zone id with an IANA zone id and
 * a standard UTC offset string. The static constructor of TZMap adds one TimeZoneMapping row per
 * zone to a local list, in ascending offset order. It then publishes that list through the single
 * public field WindowsIanaMap. No lookup method exists here, so readers scan the list and match on
 * whichever column they hold. The data is fixed in code; nothing here reads the system clock or
 * the operating system's zone database.
 */
using System.Collections.Generic;

namespace DraleRel
{
    /// <summary>
    /// One row of the table: three public string fields with no constructor and no checks, so an
    /// instance made without an initializer has all three null. Every row below sets all three
    /// through an object initializer. Rows are reference objects held in the shared list, so a
    /// change to a field through any reference is seen by every reader of WindowsIanaMap. There is
    /// no equality override, so two rows holding the same strings are still different objects under
    /// ==.
    /// </summary>
    internal class TimeZoneMapping
    {
        /// <summary>
        /// Windows zone id exactly as spelled in the table, including qualified forms such as
        /// "Pacific Standard Time (Mexico)" and bare forms such as "UTC-11" or "UTC". Each id
        /// appears on one row only, so an exact match finds at most one row. A prefix or substring
        /// search would not be exact. "Pacific Standard Time" is a prefix of "Pacific Standard Time
        /// (Mexico)", and "Central Standard Time" is contained in "Canada Central Standard Time",
        /// so such a search could land on the wrong row.
        /// </summary>
        public string Windows;
        /// <summary>
        /// IANA zone id for the row; one id is given per Windows zone, and no IANA id repeats
        /// across rows, so a reverse lookup by this column also finds at most one row. For the
        /// Etc/GMT rows the sign in the name is the reverse of the offset, following the POSIX
        /// convention of those names. "Etc/GMT+12" is paired with "-12:00", and "Etc/GMT-12" with
        /// "+12:00". The offset must therefore always be taken from UtcOffset and never read out of
        /// this string.
        /// </summary>
        public string Olson;
        /// <summary>
        /// Standard offset from UTC as text in the form "±HH:MM", ranging from "-12:00" to
        /// "+14:00". Not all offsets are whole hours; minute parts of 30 and 45 occur. So "-04:30"
        /// means 4 h 30 min behind UTC, or -270 minutes, and "+05:45" means +345 minutes. The zero
        /// offset is written "00:00" with no sign, so a parser that demands a leading '+' or '-'
        /// fails on those four rows. The value is the fixed standard offset and ignores daylight
        /// saving, so "Pacific Standard Time" stays "-08:00" all year.
        /// </summary>
        public string UtcOffset;
    }

    /// <summary>
    /// Static holder for the table; it can't be instantiated. The runtime runs its static
    /// constructor at most once, before the first access to WindowsIanaMap, and other threads
    /// touching the class wait until it finishes. If that constructor threw, every later access to
    /// the type would throw TypeInitializationException, so the rows must stay plain literal data
    /// that cannot fail. Once the table has been built, it stays in memory for the life of the
    /// process.
    /// </summary>
    internal static class TZMap
    {
        /// <summary>
        /// The published table of 105 rows, ordered by ascending numeric offset. That order is
        /// numeric, not string order. As ordinal strings "+01:00" sorts before "-12:00", and
        /// "00:00" sorts after both, so re-sorting by the UtcOffset text would scramble it. The
        /// field is public and not readonly, and the list is mutable, so a replacement or edit made
        /// by one caller is seen by all others. The list has no key, so a lookup by any column
        /// means walking the rows.
        /// </summary>
        public static List<TimeZoneMapping> WindowsIanaMap;

        /// <summary>
        /// Fills the table once. The order of the Add calls is the order of the list, so a new row
        /// must be inserted where its offset fits to keep the list ascending. Rows that share an
        /// offset follow no rule shown here. The line comment above each row repeats it with an
        /// extra city column, but no code reads those comments, so editing only a comment changes
        /// nothing. No duplicate check is made, so a Windows id added twice would make the result
        /// depend on which match the caller takes first.
        /// </summary>
        static TZMap()
        {
            // Rows collect in a local list, and the field is set only at the end. WindowsIanaMap
            // stays null until that final line. No other code can reach the class before its
            // static constructor completes, so readers only ever get the finished list. The list
            // starts with no preset capacity and grows as the 105 rows are added.
            List<TimeZoneMapping> mappings = new List<TimeZoneMapping>();
            //Dateline Standard Time    Etc/GMT+12  -12:00
            mappings.Add(new TimeZoneMapping() { Windows = "Dateline Standard Time", Olson = "Etc/GMT+12", UtcOffset = "-12:00" });
            //UTC-11    Etc/GMT+11  -11:00
            mappings.Add(new TimeZoneMapping() { Windows = "UTC-11", Olson = "Etc/GMT+11", UtcOffset = "-11:00" });
            //Hawaiian Standard Time    Pacific/Honolulu    -10:00
            mappings.Add(new TimeZoneMapping() { Windows = "Hawaiian Standard Time", Olson = "Pacific/Honolulu", UtcOffset = "-10:00" });
            //Alaskan Standard Time Anchorage America/Anchorage    -09:00
            mappings.Add(new TimeZoneMapping() { Windows = "Alaskan Standard Time", Olson = "America/Anchorage", UtcOffset = "-09:00" });
            //Pacific Standard Time    Los_Angeles America/Los_Angeles    -08:00
            mappings.Add(new TimeZoneMapping() { Windows = "Pacific Standard Time", Olson = "America/Los_Angeles", UtcOffset = "-08:00" });
            //Pacific Standard Time (Mexico)    Santa_Isabel America/Santa_Isabel    -08:00
            mappings.Add(new TimeZoneMapping() { Windows = "Pacific Standard Time (Mexico)", Olson = "America/Santa_Isabel", UtcOffset = "-08:00" });
            //US Mountain Standard Time Phoenix America/Phoenix    -07:00
            mappings.Add(new TimeZoneMapping() { Windows = "US Mountain Standard Time", Olson = "America/Phoenix", UtcOffset = "-07:00" });
            //Mountain Standard Time (Mexico)    Chihuahua    America/Chihuahua    -07:00
            mappings.Add(new TimeZoneMapping() { Windows = "Mountain Standard Time (Mexico)", Olson = "America/Chihuahua", UtcOffset = "-07:00" });
            //Mountain Standard Time Denver America/Denver    -07:00
            mappings.Add(new TimeZoneMapping() { Windows = "Mountain Standard Time", Olson = "America/Denver", UtcOffset = "-07:00" });
            //Central America Standard Time Guatemala America/Guatemala    -06:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central America Standard Time", Olson = "America/Guatemala", UtcOffset = "-06:00" });
            //Central Standard Time    Chicago America/Chicago    -06:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central Standard Time", Olson = "America/Chicago", UtcOffset = "-06:00" });
            //Central Standard Time (Mexico)    Mexico City America/Mexico_City    -06:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central Standard Time (Mexico)", Olson = "America/Mexico_City", UtcOffset = "-06:00" });
            //Canada Central Standard Time    Regina America/Regina    -06:00
            mappings.Add(new TimeZoneMapping() { Windows = "Canada Central Standard Time", Olson = "America/Regina", UtcOffset = "-06:00" });
            //SA Pacific Standard Time    Bogota America/Bogota    -05:00
            mappings.Add(new TimeZoneMapping() { Windows = "SA Pacific Standard Time", Olson = "America/Bogota", UtcOffset = "-05:00" });
            //Eastern Standard Time (Mexico)    Cancun America/Cancun    -05:00
            mappings.Add(new TimeZoneMapping() { Windows = "Eastern Standard Time (Mexico)", Olson = "America/Cancun", UtcOffset = "-05:00" });
            //Eastern Standard Time    New_York    America/New_York    -05:00
            mappings.Add(new TimeZoneMapping() { Windows = "Eastern Standard Time", Olson = "America/New_York", UtcOffset = "-05:00" });
            //US Eastern Standard Time    Indianapolis    America/Indianapolis    -05:00
            mappings.Add(new TimeZoneMapping() { Windows = "US Eastern Standard Time", Olson = "America/Indianapolis", UtcOffset = "-05:00" });
            //Venezuela Standard Time    Caracas    America/Caracas    -04:30
            mappings.Add(new TimeZoneMapping() { Windows = "Venezuela Standard Time", Olson = "America/Caracas", UtcOffset = "-04:30" });
            //Paraguay Standard Time    Asuncion    America/Asuncion    -04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Paraguay Standard Time", Olson = "America/Asuncion", UtcOffset = "-04:00" });
            //Atlantic Standard Time Halifax America/Halifax    -04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Atlantic Standard Time", Olson = "America/Halifax", UtcOffset = "-04:00" });
            //Central Brazilian Standard Time    Cuiaba    America/Cuiaba    -04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central Brazilian Standard Time", Olson = "America/Cuiaba", UtcOffset = "-04:00" });
            //SA Western Standard Time    La_Paz America/La_Paz    -04:00
            mappings.Add(new TimeZoneMapping() { Windows = "SA Western Standard Time", Olson = "America/La_Paz", UtcOffset = "-04:00" });
            //Newfoundland Standard Time    St_Johns    America/St_Johns    -03:30
            mappings.Add(new TimeZoneMapping() { Windows = "Newfoundland Standard Time", Olson = "America/St_Johns", UtcOffset = "-03:30" });
            //E. South America Standard Time    Sao_Paulo    America/Sao_Paulo    -03:00
            mappings.Add(new TimeZoneMapping() { Windows = "E. South America Standard Time", Olson = "America/Sao_Paulo", UtcOffset = "-03:00" });
            //SA Eastern Standard Time    Cayenne    America/Cayenne    -03:00
            mappings.Add(new TimeZoneMapping() { Windows = "SA Eastern Standard Time", Olson = "America/Cayenne", UtcOffset = "-03:00" });
            //Argentina Standard Time    Buenos_Aires    America/Buenos_Aires    -03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Argentina Standard Time", Olson = "America/Buenos_Aires", UtcOffset = "-03:00" });
            //Greenland Standard Time    Godthab America/Godthab    -03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Greenland Standard Time", Olson = "America/Godthab", UtcOffset = "-03:00" });
            //Montevideo Standard Time    Montevideo America/Montevideo    -03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Montevideo Standard Time", Olson = "America/Montevideo", UtcOffset = "-03:00" });
            //Bahia Standard Time Bahia America/Bahia    -03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Bahia Standard Time", Olson = "America/Bahia", UtcOffset = "-03:00" });
            //Pacific SA Standard Time    Santiago    America/Santiago    -03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Pacific SA Standard Time", Olson = "America/Santiago", UtcOffset = "-03:00" });
            //UTC-02    Etc/GMT+2   -02:00
            mappings.Add(new TimeZoneMapping() { Windows = "UTC-02", Olson = "Etc/GMT+2", UtcOffset = "-02:00" });
            //Azores Standard Time    Atlantic/Azores -01:00
            mappings.Add(new TimeZoneMapping() { Windows = "Azores Standard Time", Olson = "Atlantic/Azores", UtcOffset = "-01:00" });
            //Cape Verde Standard Time    Cape_Verde  Atlantic/Cape_Verde -01:00
            mappings.Add(new TimeZoneMapping() { Windows = "Cape Verde Standard Time", Olson = "Atlantic/Cape_Verde", UtcOffset = "-01:00" });
            //Morocco Standard Time    Casablanca  Africa/Casablanca   00:00
            mappings.Add(new TimeZoneMapping() { Windows = "Morocco Standard Time", Olson = "Africa/Casablanca", UtcOffset = "00:00" });
            //UTC Etc/GMT    00:00
            mappings.Add(new TimeZoneMapping() { Windows = "UTC", Olson = "Etc/GMT", UtcOffset = "00:00" });
            //GMT Standard Time    London  Europe/London    00:00
            mappings.Add(new TimeZoneMapping() { Windows = "GMT Standard Time", Olson = "Europe/London", UtcOffset = "00:00" });
            //Greenwich Standard Time    Reykjavik   Atlantic/Reykjavik  00:00
            mappings.Add(new TimeZoneMapping() { Windows = "Greenwich Standard Time", Olson = "Atlantic/Reykjavik", UtcOffset = "00:00" });
            //W. Europe Standard Time    Berlin  Europe/Berlin    +01:00
            mappings.Add(new TimeZoneMapping() { Windows = "W. Europe Standard Time", Olson = "Europe/Berlin", UtcOffset = "+01:00" });
            //Central Europe Standard Time    Budapest    Europe/Budapest +01:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central Europe Standard Time", Olson = "Europe/Budapest", UtcOffset = "+01:00" });
            //Romance Standard Time    Paris Europe/Paris   +01:00
            mappings.Add(new TimeZoneMapping() { Windows = "Romance Standard Time", Olson = "Europe/Paris", UtcOffset = "+01:00" });
            //Central European Standard Time    Warsaw  Europe/Warsaw    +01:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central European Standard Time", Olson = "Europe/Warsaw", UtcOffset = "+01:00" });
            //W. Central Africa Standard Time    Lagos   Africa/Lagos    +01:00
            mappings.Add(new TimeZoneMapping() { Windows = "W. Central Africa Standard Time", Olson = "Africa/Lagos", UtcOffset = "+01:00" });
            //Namibia Standard Time    Windhoek    Africa/Windhoek +01:00
            mappings.Add(new TimeZoneMapping() { Windows = "Namibia Standard Time", Olson = "Africa/Windhoek", UtcOffset = "+01:00" });
            //Jordan Standard Time Amman Asia/Amman    +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Jordan Standard Time", Olson = "Asia/Amman", UtcOffset = "+02:00" });
            //GTB Standard Time   Bucharest   Europe/Bucharest    +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "GTB Standard Time", Olson = "Europe/Bucharest", UtcOffset = "+02:00" });
            //Middle East Standard Time    Beirut  Asia/Beirut  +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Middle East Standard Time", Olson = "Asia/Beirut", UtcOffset = "+02:00" });
            //Egypt Standard Time Cairo   Africa/Cairo    +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Egypt Standard Time", Olson = "Africa/Cairo", UtcOffset = "+02:00" });
            //Syria Standard Time Damascus    Asia/Damascus   +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Syria Standard Time", Olson = "Asia/Damascus", UtcOffset = "+02:00" });
            //South Africa Standard Time    Johannesburg    Africa/Johannesburg +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "South Africa Standard Time", Olson = "Africa/Johannesburg", UtcOffset = "+02:00" });
            //FLE Standard Time Kiev  Europe/Kiev  +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "FLE Standard Time", Olson = "Europe/Kiev", UtcOffset = "+02:00" });
            //Turkey Standard Time Istanbul   Europe/Istanbul +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Turkey Standard Time", Olson = "Europe/Istanbul", UtcOffset = "+02:00" });
            //Israel Standard Time    Jerusalem   Asia/Jerusalem  +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Israel Standard Time", Olson = "Asia/Jerusalem", UtcOffset = "+02:00" });
            //Kaliningrad Standard Time    Kaliningrad Europe/Kaliningrad +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Kaliningrad Standard Time", Olson = "Europe/Kaliningrad", UtcOffset = "+02:00" });
            //Libya Standard Time  Tripoli Africa/Tripoli  +02:00
            mappings.Add(new TimeZoneMapping() { Windows = "Libya Standard Time", Olson = "Africa/Tripoli", UtcOffset = "+02:00" });
            //Russian Standard Time    Moscow  Europe/Moscow    +03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Russian Standard Time", Olson = "Europe/Moscow", UtcOffset = "+03:00" });
            //Arabic Standard Time Baghdad Asia/Baghdad    +03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Arabic Standard Time", Olson = "Asia/Baghdad", UtcOffset = "+03:00" });
            //Arab Standard Time   Riyadh  Asia/Riyadh   +03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Arab Standard Time", Olson = "Asia/Riyadh", UtcOffset = "+03:00" });
            //Belarus Standard Time    Minsk   Europe/Minsk    +03:00
            mappings.Add(new TimeZoneMapping() { Windows = "Belarus Standard Time", Olson = "Europe/Minsk", UtcOffset = "+03:00" });
            //E. Africa Standard Time  Nairobi Africa/Nairobi  +03:00
            mappings.Add(new TimeZoneMapping() { Windows = "E. Africa Standard Time", Olson = "Africa/Nairobi", UtcOffset = "+03:00" });
            //Iran Standard Time   Tehran  Asia/Tehran   +03:30
            mappings.Add(new TimeZoneMapping() { Windows = "Iran Standard Time", Olson = "Asia/Tehran", UtcOffset = "+03:30" });
            //Arabian Standard Time    Dubai   Asia/Dubai  +04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Arabian Standard Time", Olson = "Asia/Dubai", UtcOffset = "+04:00" });
            //Azerbaijan Standard Time Baku    Asia/Baku   +04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Azerbaijan Standard Time", Olson = "Asia/Baku", UtcOffset = "+04:00" });
            //Russia Time Zone 3   Samara   Europe/Samara   +04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Russia Time Zone 3", Olson = "Europe/Samara", UtcOffset = "+04:00" });
            //Mauritius Standard Time Port_Louis    Indian/Mauritius    +04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Mauritius Standard Time", Olson = "Indian/Mauritius", UtcOffset = "+04:00" });
            //Georgian Standard Time   Tbilisi Asia/Tbilisi    +04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Georgian Standard Time", Olson = "Asia/Tbilisi", UtcOffset = "+04:00" });
            //Caucasus Standard Time   Yerevan Asia/Yerevan    +04:00
            mappings.Add(new TimeZoneMapping() { Windows = "Caucasus Standard Time", Olson = "Asia/Yerevan", UtcOffset = "+04:00" });
            //Afghanistan Standard Time    Kabul   Asia/Kabul  +04:30
            mappings.Add(new TimeZoneMapping() { Windows = "Afghanistan Standard Time", Olson = "Asia/Kabul", UtcOffset = "+04:30" });
            //West Asia Standard Time  Tashkent    Asia/Tashkent   +05:00
            mappings.Add(new TimeZoneMapping() { Windows = "West Asia Standard Time", Olson = "Asia/Tashkent", UtcOffset = "+05:00" });
            //Ekaterinburg Standard Time   Ekaterinburg    Asia/Yekaterinburg  +05:00
            mappings.Add(new TimeZoneMapping() { Windows = "Ekaterinburg Standard Time", Olson = "Asia/Yekaterinburg", UtcOffset = "+05:00" });
            //Pakistan Standard Time   Karachi Asia/Karachi    +05:00
            mappings.Add(new TimeZoneMapping() { Windows = "Pakistan Standard Time", Olson = "Asia/Karachi", UtcOffset = "+05:00" });
            //India Standard Time  Kolkata Asia/Calcutta   +05:30
            mappings.Add(new TimeZoneMapping() { Windows = "India Standard Time", Olson = "Asia/Calcutta", UtcOffset = "+05:30" });
            //Sri Lanka Standard Time  Sri_Jayawardenepura Asia/Colombo    +05:30
            mappings.Add(new TimeZoneMapping() { Windows = "Sri Lanka Standard Time", Olson = "Asia/Colombo", UtcOffset = "+05:30" });
            //Nepal Standard Time   Kathmandu Asia/Katmandu    +05:45
            mappings.Add(new TimeZoneMapping() { Windows = "Nepal Standard Time", Olson = "Asia/Katmandu", UtcOffset = "+05:45" });
            //Central Asia Standard Time    Astana  Asia/Almaty   +06:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central Asia Standard Time", Olson = "Asia/Almaty", UtcOffset = "+06:00" });
            //Bangladesh Standard Time Dhaka   Asia/Dhaka    +06:00
            mappings.Add(new TimeZoneMapping() { Windows = "Bangladesh Standard Time", Olson = "Asia/Dhaka", UtcOffset = "+06:00" });
            //N. Central Asia Standard Time    Novosibirsk Asia/Novosibirsk    +06:00
            mappings.Add(new TimeZoneMapping() { Windows = "N. Central Asia Standard Time", Olson = "Asia/Novosibirsk", UtcOffset = "+06:00" });
            //Myanmar Standard Time    Rangoon Asia/Rangoon    +06:30
            mappings.Add(new TimeZoneMapping() { Windows = "Myanmar Standard Time", Olson = "Asia/Rangoon", UtcOffset = "+06:30" });
            //SE Asia Standard Time    Bangkok Asia/Bangkok    +07:00
            mappings.Add(new TimeZoneMapping() { Windows = "SE Asia Standard Time", Olson = "Asia/Bangkok", UtcOffset = "+07:00" });
            //North Asia Standard Time Krasnoyarsk Asia/Krasnoyarsk    +07:00
            mappings.Add(new TimeZoneMapping() { Windows = "North Asia Standard Time", Olson = "Asia/Krasnoyarsk", UtcOffset = "+07:00" });
            //China Standard Time  Shanghai    Asia/Shanghai   +08:00
            mappings.Add(new TimeZoneMapping() { Windows = "China Standard Time", Olson = "Asia/Shanghai", UtcOffset = "+08:00" });
            //North Asia East Standard Time    Irkutsk Asia/Irkutsk    +08:00
            mappings.Add(new TimeZoneMapping() { Windows = "North Asia East Standard Time", Olson = "Asia/Irkutsk", UtcOffset = "+08:00" });
            //Singapore Standard Time  Singapore   Asia/Singapore  +08:00
            mappings.Add(new TimeZoneMapping() { Windows = "Singapore Standard Time", Olson = "Asia/Singapore", UtcOffset = "+08:00" });
            //W. Australia Standard Time   Perth   Australia/Perth    +08:00
            mappings.Add(new TimeZoneMapping() { Windows = "W. Australia Standard Time", Olson = "Australia/Perth", UtcOffset = "+08:00" });
            //Taipei Standard Time Taipei  Asia/Taipei    +08:00
            mappings.Add(new TimeZoneMapping() { Windows = "Taipei Standard Time", Olson = "Asia/Taipei", UtcOffset = "+08:00" });
            //Ulaanbaatar Standard Time    Ulaanbaatar Asia/Ulaanbaatar    +08:00
            mappings.Add(new TimeZoneMapping() { Windows = "Ulaanbaatar Standard Time", Olson = "Asia/Ulaanbaatar", UtcOffset = "+08:00" });
            //Tokyo Standard Time  Tokyo   Asia/Tokyo  +09:00
            mappings.Add(new TimeZoneMapping() { Windows = "Tokyo Standard Time", Olson = "Asia/Tokyo", UtcOffset = "+09:00" });
            //Korea Standard Time  Seoul   Asia/Seoul  +09:00
            mappings.Add(new TimeZoneMapping() { Windows = "Korea Standard Time", Olson = "Asia/Seoul", UtcOffset = "+09:00" });
            //Yakutsk Standard Time    Yakutsk Asia/Yakutsk    +09:00
            mappings.Add(new TimeZoneMapping() { Windows = "Yakutsk Standard Time", Olson = "Asia/Yakutsk", UtcOffset = "+09:00" });
            //Cen. Australia Standard Time Adelaide    Australia/Adelaide  +09:30
            mappings.Add(new TimeZoneMapping() { Windows = "Cen. Australia Standard Time", Olson = "Australia/Adelaide", UtcOffset = "+09:30" });
            //AUS Central Standard Time    Darwin  Australia/Darwin    +09:30
            mappings.Add(new TimeZoneMapping() { Windows = "AUS Central Standard Time", Olson = "Australia/Darwin", UtcOffset = "+09:30" });
            //E. Australia Standard Time   Brisbane    Australia/Brisbane  +10:00
            mappings.Add(new TimeZoneMapping() { Windows = "E. Australia Standard Time", Olson = "Australia/Brisbane", UtcOffset = "+10:00" });
            //AUS Eastern Standard Time    Canberra    Australia/Sydney    +10:00
            mappings.Add(new TimeZoneMapping() { Windows = "AUS Eastern Standard Time", Olson = "Australia/Sydney", UtcOffset = "+10:00" });
            //West Pacific Standard Time   Port_Moresby    Pacific/Port_Moresby    +10:00
            mappings.Add(new TimeZoneMapping() { Windows = "West Pacific Standard Time", Olson = "Pacific/Port_Moresby", UtcOffset = "+10:00" });
            //Tasmania Standard Time   Hobart  Australia/Hobart   +10:00
            mappings.Add(new TimeZoneMapping() { Windows = "Tasmania Standard Time", Olson = "Australia/Hobart", UtcOffset = "+10:00" });
            //Magadan Standard Time    Magadan Asia/Magadan    +10:00
            mappings.Add(new TimeZoneMapping() { Windows = "Magadan Standard Time", Olson = "Asia/Magadan", UtcOffset = "+10:00" });
            //Vladivostok Standard Time    Vladivostok Asia/Vladivostok    +10:00
            mappings.Add(new TimeZoneMapping() { Windows = "Vladivostok Standard Time", Olson = "Asia/Vladivostok", UtcOffset = "+10:00" });
            //Russia Time Zone 10  Chokurdakh  Asia/Srednekolymsk  +11:00
            mappings.Add(new TimeZoneMapping() { Windows = "Russia Time Zone 10", Olson = "Asia/Srednekolymsk", UtcOffset = "+11:00" });
            //Central Pacific Standard Time    Solomon_Is. Pacific/Guadalcanal +11:00
            mappings.Add(new TimeZoneMapping() { Windows = "Central Pacific Standard Time", Olson = "Pacific/Guadalcanal", UtcOffset = "+11:00" });
            //Russia Time Zone 11  Anadyr  Asia/Kamchatka   +12:00
            mappings.Add(new TimeZoneMapping() { Windows = "Russia Time Zone 11", Olson = "Asia/Kamchatka", UtcOffset = "+12:00" });
            //New Zealand Standard Time    Auckland    Pacific/Auckland    +12:00
            mappings.Add(new TimeZoneMapping() { Windows = "New Zealand Standard Time", Olson = "Pacific/Auckland", UtcOffset = "+12:00" });
            //UTC+12   Etc/GMT-12  +12:00
            mappings.Add(new TimeZoneMapping() { Windows = "UTC+12", Olson = "Etc/GMT-12", UtcOffset = "+12:00" });
            //Fiji Standard Time   Fiji    Pacific/Fiji    +12:00
            mappings.Add(new TimeZoneMapping() { Windows = "Fiji Standard Time", Olson = "Pacific/Fiji", UtcOffset = "+12:00" });
            //Tonga Standard Time  Nuku'alofa  Pacific/Tongatapu +13:00
            mappings.Add(new TimeZoneMapping() { Windows = "Tonga Standard Time", Olson = "Pacific/Tongatapu", UtcOffset = "+13:00" });
            //Samoa Standard Time  Samoa   Pacific/Apia    +13:00
            mappings.Add(new TimeZoneMapping() { Windows = "Samoa Standard Time", Olson = "Pacific/Apia", UtcOffset = "+13:00" });
            //Line Islands Standard Time   Kiritimati  Pacific/Kiritimati  +14:00
            mappings.Add(new TimeZoneMapping() { Windows = "Line Islands Standard Time", Olson = "Pacific/Kiritimati", UtcOffset = "+14:00" });

            // Publishes the complete list; from here on WindowsIanaMap is non-null. Only ids in
            // the table are covered. A Windows id that is absent, or spelled with different case
            // or spacing, finds no row under an exact ordinal match, and callers must handle that
            // case. For example, looking up "Hawaiian Standard Time" gives the row holding
            // "Pacific/Honolulu" and "-10:00".
            WindowsIanaMap = mappings;
        }
    }
}
