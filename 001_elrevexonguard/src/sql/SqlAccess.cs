/*
 * Reads an access-control SQL Server database through one shared SqlConnection, which connect
 * opens from the constructor's property dictionary. Every public query first checks isConnected
 * and returns null, false or Constants.NO_ID when it is not connected or when its query throws.
 * Each query runs a SqlCommand on m_Connection and passes each row to a construct helper. The
 * helper reads columns by name through getProperty, where absent and null columns both come back
 * as DBNull and are skipped. Cardholder, badge and picture rows are matched on a cardholder id
 * string, per person or in bulk. Call connect before any query.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using Milestone.DotNet.Logging;

using elrevex.onguard.data;
using elrevex.onguard.eventing;

namespace elrevex.onguard.sql
{
    /// <summary>
    /// Owns at most one open connection at a time, held in m_Connection; public methods share it
    /// and read the settings held in m_Properties.
    /// </summary>
    public class SqlAccess
    {
        private static ILog Logger = LogManager.GetLogger(typeof(SqlAccess));

        /// <summary>
        /// Keeps the caller's dictionary itself rather than a copy, so entries changed later are
        /// seen by the next connect and the next getHardwareLoggedEvents call; a null dictionary is
        /// accepted here and only rejected by getConnectionString.
        /// </summary>
        public SqlAccess(Dictionary<string, object> properties)
        {
            m_Properties = properties;
        }

        /// <summary>
        /// Connects to the onguard database.
        /// </summary>
        /// <remarks>
        /// If already connected, does nothing and returns <c>true</c>.
        /// Return <c>false</c> if there's a (driver) connection error.
        /// </remarks>
        public bool connect()
        {
            // Makes connect idempotent: a second call while the connection is open or in any other
            // non-Closed state returns true without building a new connection.
            if (isConnected())
            {
                return true;
            }
            try
            {
                // Receives a copy of the connection string with the password replaced by '#'
                // characters, so the debug log never shows the real password.
                string connStrForDebugLog = null;
                string connStr = getConnectionString(out connStrForDebugLog);
                // getConnectionString returns null when any required property is missing, which is
                // reported here as a failure without trying to open anything.
                if (string.IsNullOrWhiteSpace(connStr))
                {
                    Logger.Error("SqlAccess.connect() - Failed to construct connection string.");
                    return false;
                }
                Logger.Debug("SqlAccess.connect() - Connection string = {0}.", connStrForDebugLog);
                // The connection is stored before Open so that, if Open throws, the catch below
                // can pass it to disconnect.
                m_Connection = new SqlConnection(connStr);
                m_Connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.connect() - Failed to connect.");
                // If Open threw, the new connection is still Closed, so isConnected is false and
                // disconnect returns at once; a later connect then replaces m_Connection with a
                // fresh connection.
                disconnect();
                return false;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to close, including before any connect, so callers
        /// can call it unconditionally.
        /// </summary>
        public bool disconnect()
        {
            if (!isConnected())
            {
                return true;
            }
            try
            {
                // Close is called before the reference is dropped so the pooled connection is
                // released rather than left to the garbage collector.
                m_Connection.Close();
                m_Connection = null;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.disconnect() - Failed to disconnect.");
                // The reference is cleared even when Close throws, so isConnected reports false
                // afterwards and connect can start over.
                m_Connection = null;
                return false;
            }
        }

        /// <summary>
        /// Returns every reader row joined to its panel and panel type, an empty set when there are
        /// none, or null when not connected or when the query fails.
        /// </summary>
        public SortedSet<ReaderSupplInfo> getAllReaderSupplementalInfo()
        {
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getAllReaderSupplementalInfo() - Not connected.");
                return null;
            }
            // SortedSet orders entries with ReaderSupplInfoComparer and silently drops any entry
            // that the comparer ranks equal to one already present, so rows the comparer cannot
            // tell apart collapse into one.
            SortedSet<ReaderSupplInfo> allReaderSupplInfo = new SortedSet<ReaderSupplInfo>(new ReaderSupplInfoComparer());
            try
            {
                SqlCommand sqlCmd = new SqlCommand(SQL_GET_ALL_READER_SUPPL_INFO, m_Connection);
                ReaderSupplInfo supplInfo = null;
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        // constructReaderSupplInfo only returns null for a null reader, so in
                        // practice every row is added.
                        supplInfo = constructReaderSupplInfo(sqlReader);
                        if (supplInfo != null)
                        {
                            allReaderSupplInfo.Add(supplInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getAllReaderSupplementalInfo() - Failed to query for supplemental reader info.");
                // A failure part way through discards any rows already read, so callers never get
                // a partial set.
                allReaderSupplInfo = null;
            }
            return allReaderSupplInfo;
        }

        /// <summary>
        /// Looks up one reader by its panel id and reader id; returns null when no row matches,
        /// when not connected or when the query throws.
        /// </summary>
        public ReaderSupplInfo getReaderSupplementalInfo(int panelId, int readerId)
        {
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getReaderSupplementalInfo() - Not connected.");
                return null;
            }
            ReaderSupplInfo supplInfo = null;
            try
            {
                SqlCommand sqlCmd = new SqlCommand(SQL_GET_A_READER_SUPPL_INFO, m_Connection);
                // The parameter names match the @0 and @1 placeholders in
                // SQL_GET_A_READER_SUPPL_INFO; the values are sent as parameters, not spliced into
                // the text.
                sqlCmd.Parameters.Add(new SqlParameter("0", panelId));
                sqlCmd.Parameters.Add(new SqlParameter("1", readerId));
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        supplInfo = constructReaderSupplInfo(sqlReader);
                        // Only the first matching row is used, and any further rows are ignored.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getReaderSupplementalInfo() - Failed to query for supplemental reader info.");
                supplInfo = null;
            }
            return supplInfo;
        }

        /// <summary>
        /// Fills loggedEvents with the events whose UTC time falls between earliestTimestamp and
        /// the current time, oldest first, and returns true on success. The list must be supplied
        /// by the caller and is cleared before the query runs, so after a failure it is empty.
        /// </summary>
        public bool getHardwareLoggedEvents(DateTime earliestTimestamp, uint eventProcessBatchSize, ref List<LoggedEvent> loggedEvents)
        {
            if (null == loggedEvents)
            {
                Logger.Error("SqlAccess.getHardwareLoggedEvents() - Invalid args.");
                return false;
            }
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getHardwareLoggedEvents() - Not connected.");
                return false;
            }

            // The command timeout comes from the EventCommandTimeout property when present. The
            // value must be boxed as a uint: any other type makes the cast throw, and because this
            // runs before the try block the exception leaves the method.
            int eventCommandTimeout = (int)Constants.EVENT_CMD_TIMEOUT_DEFAULT;
            if (m_Properties.ContainsKey("EventCommandTimeout")) {
                eventCommandTimeout = (int)(uint)m_Properties["EventCommandTimeout"];
            }

            loggedEvents.Clear();
            try
            {
                // SQL_GET_LOGGED_EVENTS contains no {0} placeholder, so Format returns the
                // statement unchanged.
                string sqlStmt = string.Format(SQL_GET_LOGGED_EVENTS, eventProcessBatchSize);
                SqlCommand sqlCmd = new SqlCommand(sqlStmt, m_Connection);
                sqlCmd.CommandTimeout = eventCommandTimeout;
                // The upper bound is taken once, before binding, so the window is fixed for this
                // call: with earliestTimestamp 10:00 and now 10:05, events at 10:00 are included
                // and events at 10:05 are left out. The next call can start at 10:05 without
                // seeing an event twice.
                DateTime now = DateTime.Now;
                // Both bounds are converted to UTC because the query filters on the event_time_utc
                // column; constructLoggedEvent converts back to local time.
                sqlCmd.Parameters.Add("0", System.Data.SqlDbType.DateTime).Value = earliestTimestamp.ToUniversalTime();
                sqlCmd.Parameters.Add("1", System.Data.SqlDbType.DateTime).Value = now.ToUniversalTime();
                processLoggedEvents(sqlCmd, loggedEvents);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getHardwareLoggedEvents() - Failed to query for logged events.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a badge number to the id of the cardholder who owns it, or Constants.NO_ID when
        /// there is no match, no connection, or a failure.
        /// </summary>
        public int getCardHolderIdForCardNumber(long cardNumber)
        {
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getCardHolderIdForCardNumber() - Not connected.");
                return Constants.NO_ID;
            }
            int cardHolderId = Constants.NO_ID;
            try
            {
                SqlCommand sqlCmd = new SqlCommand(SQL_GET_CARD_HOLDER_ID_FOR_CARD_NUM, m_Connection);
                // The card number is bound as BigInt to match the 64-bit badge number column that
                // the query compares against.
                sqlCmd.Parameters.Add("0", System.Data.SqlDbType.BigInt).Value = cardNumber;
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    // If several badges share the number, each row overwrites cardHolderId, so the
                    // last row returned wins.
                    while (sqlReader.Read())
                    {
                        object propVal = getProperty("getCardHolderIdForCardNumber", sqlReader, "CardholderId");
                        if (!(System.DBNull.Value == propVal))
                        {
                            cardHolderId = (int)propVal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getCardHolderIdForCardNumber() - Failed to query for card holder id.");
                cardHolderId = Constants.NO_ID;
            }
            return cardHolderId;
        }

        /// <summary>
        /// Uses 3 queries and prefers the face picture.
        /// </summary>
        public CredentialHolder getCredentialHolder(int personId)
        {
            // Builds one credential holder from three queries run in order: the cardholder row,
            // the person's badges, then the person's pictures. Any query failure returns null.
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getCredentialHolder() - Not connected.");
                return null;
            }
            List<CardHolder> instances = null;
            CardHolder instance = null;
            // singleInstance is true here, so only the first cardholder row is kept in instance. A
            // person id with no row returns true with a null instance, which the null check turns
            // into a failure.
            if (!constructCredHolderPart<CardHolder>("constructCardHolder", "cardHolder", SQL_GET_CARDHOLDER_INFO, personId, true, constructCardHolder, out instances, out instance) || null == instance)
            {
                Logger.Error("SqlAccess.getCredentialHolder() - Failed to construct the cardholder instance.");
                return null;
            }
            List<Badge> badges = null;
            Badge badge = null;
            // singleInstance is false, so badges stays null when the person has no badges; that
            // still counts as success and null is passed to CredentialHolder.
            if (!constructCredHolderPart<Badge>("constructBadge", "badge", SQL_GET_CARDHOLDER_BADGES, personId, false, constructBadge, out badges, out badge))
            {
                Logger.Error("SqlAccess.getCredentialHolder() - Failed to construct the badge instances.");
                return null;
            }
            List<Picture> pictures = null;
            Picture picture = null;
            if (!constructCredHolderPart<Picture>("constructPicture", "picture", SQL_GET_CARDHOLDER_PICTURES, personId, false, constructPicture, out pictures, out picture))
            {
                Logger.Error("SqlAccess.getCredentialHolder() - Failed to construct the picture instances.");
                return null;
            }
            // Picture choice: each non-null picture replaces the previous one until a Normal
            // picture is found. For types [Other, Normal, Other] the Normal one is kept; with no
            // Normal picture the last non-null one is kept.
            Picture theFacePic = null;
            if (null != pictures)
            {
                foreach (Picture aPicture in pictures)
                {
                    if (null != aPicture)
                    {
                        theFacePic = aPicture;
                        if (Picture.TPictureType.Normal == theFacePic.Type)
                        {
                            break;
                        }
                    }
                }
            }
            CredentialHolder credHolder = new CredentialHolder(instance, badges, theFacePic);
            if (null == credHolder)
            {
                Logger.Error("SqlAccess.getCredentialHolder() - Failed to construct the credential holder instance.");
            }
            return credHolder;
        }

        /// <summary>
        /// Loads every cardholder who has at least one badge with STATUS 1, using three bulk
        /// queries instead of three queries per person. The results are joined in memory by
        /// cardholder id. Returns null when not connected or when any query fails.
        /// </summary>
        public List<CredentialHolder> getActiveCredentialHolders()
        {
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getActiveCredentialHolders() - Not connected.");
                return null;
            }
            List<CredentialHolder> activeCredHolders = new List<CredentialHolder>();
            try
            {
                Badge badge = null;
                Picture picture = null;
                Picture tableMatchPicture = null;
                CardHolder cardHolder = null;
                CredentialHolder credHolder = null;
                List<Badge> cardHolderBadges = null;
                string cardHolderId = null;
                // These maps are keyed by the decimal string of the cardholder id that the
                // construct helpers return, so an id of 42 is the key "42" in all three.
                Dictionary<string, List<Badge>> cardHoldersToBadges = new Dictionary<string, List<Badge>>();
                Dictionary<string, Picture> cardHoldersToPictures = new Dictionary<string, Picture>();
                Dictionary<string, CardHolder> cardHolders = new Dictionary<string, CardHolder>();
                SqlCommand sqlCmd = new SqlCommand(SQL_GET_ACTIVE_CARDHOLDERS, m_Connection);
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    // The query joins to badges, so a cardholder with two active badges comes back
                    // twice; assigning by key keeps one entry per cardholder, the last row read.
                    while (sqlReader.Read())
                    {
                        cardHolder = constructCardHolder(sqlReader, out cardHolderId);
                        if (null != cardHolder)
                        {
                            cardHolders[cardHolderId] = cardHolder;
                        }
                    }
                }
                // This query returns every badge, active or not, of each cardholder who has at
                // least one active badge, so inactive badges of such people are included.
                sqlCmd = new SqlCommand(SQL_GET_ACTIVE_CARDHOLDER_BADGES, m_Connection);
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        badge = constructBadge(sqlReader, out cardHolderId);
                        if (null != badge)
                        {
                            cardHolderBadges = null;
                            // The list for a cardholder is created on first sight of its id; later
                            // badges for the same id are appended to it.
                            if (!cardHoldersToBadges.TryGetValue(cardHolderId, out cardHolderBadges) || null == cardHolderBadges)
                            {
                                cardHolderBadges = new List<Badge>();
                                cardHoldersToBadges[cardHolderId] = cardHolderBadges;
                            }
                            cardHolderBadges.Add(badge);
                        }
                    }
                }
                sqlCmd = new SqlCommand(SQL_GET_ACTIVE_CARDHOLDER_PICTURES, m_Connection);
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        // Picture rule in bulk: the first picture read for a cardholder is kept,
                        // and it is replaced only by a later Normal picture when the kept one is
                        // not Normal. For [Other, Normal] the Normal one wins; for [Other, Other]
                        // the first is kept. This differs from getCredentialHolder, which keeps
                        // the last one.
                        picture = constructPicture(sqlReader, out cardHolderId);
                        if (null != picture)
                        {
                            tableMatchPicture = null;
                            if (!cardHoldersToPictures.TryGetValue(cardHolderId, out tableMatchPicture) || null == tableMatchPicture)
                            {
                                cardHoldersToPictures[cardHolderId] = picture;
                            }
                            else
                            {
                                if (Picture.TPictureType.Normal != tableMatchPicture.Type && Picture.TPictureType.Normal == picture.Type)
                                {
                                    cardHoldersToPictures[cardHolderId] = picture;
                                }
                            }
                        }
                    }
                }
                // The result follows the enumeration order of the cardholders dictionary, which is
                // unspecified, so callers should not rely on any ordering.
                foreach (KeyValuePair<string, CardHolder> kvp in cardHolders)
                {
                    cardHolderId = kvp.Key;
                    cardHolder = kvp.Value;
                    if (!string.IsNullOrWhiteSpace(cardHolderId) && null != cardHolder)
                    {
                        cardHolderBadges = null;
                        // Cardholders come from the same active-badge condition as the badges, so
                        // a miss here only happens when every badge row for that person failed to
                        // build.
                        if (!cardHoldersToBadges.TryGetValue(cardHolderId, out cardHolderBadges) || null == cardHolderBadges)
                        {
                            Logger.Error("SqlAccess.getActiveCredentialHolders() - No badges for card holder = {0}. Will skip this credential holder as we are only interested in cred holders with active badges.", cardHolderId);
                            continue;
                        }
                        tableMatchPicture = null;
                        // A cardholder without a picture is still included, with a null picture.
                        if (!cardHoldersToPictures.TryGetValue(cardHolderId, out tableMatchPicture) || null == tableMatchPicture)
                        {
                            tableMatchPicture = null;
                        }
                        credHolder = new CredentialHolder(cardHolder, cardHolderBadges, tableMatchPicture);
                        activeCredHolders.Add(credHolder);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getActiveCredentialHolders() - Failed to query for active card holder info.");
                activeCredHolders = null;
            }
            return activeCredHolders;
        }

        /// <summary>
        /// Maps each event category id to its description prefixed with "OnGuard ", in id order.
        /// Returns null when not connected or when the query fails.
        /// </summary>
        public Dictionary<int, string> getEventCategories()
        {
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getEventCategories() - Not connected.");
                return null;
            }
            Dictionary<int, string> eventCategories = new Dictionary<int, string>();
            try
            {
                SqlCommand sqlCmd = new SqlCommand(SQL_GET_EVENT_CATEGORIES, m_Connection);
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    object propVal = null;
                    // These variables are declared outside the loop, so a row whose id or
                    // description is DBNull reuses the value from the previous row.
                    int eventCategoryId = -1;
                    string eventCategoryDescr = null;
                    while (sqlReader.Read())
                    {
                        propVal = getProperty("getEventCategories", sqlReader, "EvTypeId");
                        if (!(System.DBNull.Value == propVal))
                        {
                            eventCategoryId = (short)propVal;
                        }
                        propVal = getProperty("getEventCategories", sqlReader, "EvtDescr");
                        if (!(System.DBNull.Value == propVal))
                        {
                            eventCategoryDescr = "OnGuard " + ((string)propVal);
                        }
                        // Dictionary.Add throws on a repeated id; the catch then turns the whole
                        // result into null.
                        eventCategories.Add(eventCategoryId, eventCategoryDescr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getEventCategories() - Failed to query for event categories.");
                eventCategories = null;
            }
            return eventCategories;
        }

        /// <summary>
        /// Lists every event type, ordered by category and then by sub id. Rows without an id or
        /// with a blank description are skipped.
        /// </summary>
        public List<EventType> getEventTypes()
        {
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getEventTypes() - Not connected.");
                return null;
            }
            List<EventType> eventTypes = new List<EventType>();
            try
            {
                SqlCommand sqlCmd = new SqlCommand(SQL_GET_EVENT_TYPES, m_Connection);
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    object propVal = null;
                    int eventId = -1;
                    // categoryId and commonalityId live outside the loop, so a DBNull in either
                    // column keeps the previous row's value; the first row falls back to -1.
                    int categoryId = -1;
                    int commonalityId = -1;
                    string eventDescr = null;
                    string friendlyName = null;
                    bool isSupported = false;
                    while (sqlReader.Read())
                    {
                        propVal = getProperty("getEventTypes", sqlReader, "EventId");
                        if (!(System.DBNull.Value == propVal))
                        {
                            eventId = (int)propVal;
                        }
                        else
                        {
                            Logger.Error("SqlAccess.getEventTypes() - Event type with no id will be ignored.");
                            continue;
                        }
                        propVal = getProperty("getEventTypes", sqlReader, "EvDescr");
                        // Both conditions are needed: the cast to string runs only after the
                        // DBNull test has passed, so a DBNull value never reaches the cast.
                        if (!(System.DBNull.Value == propVal) && !string.IsNullOrWhiteSpace((string)propVal))
                        {
                            eventDescr = (string)propVal;
                        }
                        else
                        {
                            Logger.Warn("SqlAccess.getEventTypes() - Event type with id = {0} had a null/blank description. Will ignore that event type.", eventId);
                            continue;
                        }
                        propVal = getProperty("getEventTypes", sqlReader, "EvTypeId");
                        if (!(System.DBNull.Value == propVal))
                        {
                            categoryId = (short)propVal;
                        }
                        propVal = getProperty("getEventTypes", sqlReader, "EvId");
                        if (!(System.DBNull.Value == propVal))
                        {
                            commonalityId = (short)propVal;
                        }
                        friendlyName = Utils.constructEventTypeName("SqlAccess.getEventTypes", eventDescr, categoryId, commonalityId);
                        // An event type counts as supported unless its description contains "no
                        // entry made" in any letter case; for example "Access Denied: No Entry
                        // Made" gives false.
                        isSupported = -1 == eventDescr.IndexOf("no entry made", StringComparison.InvariantCultureIgnoreCase);
                        eventTypes.Add(new EventType(eventId, categoryId, commonalityId, eventDescr, friendlyName, isSupported));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getEventTypes() - Failed to query for event types.");
                eventTypes = null;
            }
            return eventTypes;
        }

        /// <summary>
        /// Returns the name of the badge type with the given id, or null when there is no such
        /// type, no connection, or a failure.
        /// </summary>
        public string getBadgeTypeName(int badgeTypeId)
        {
            if (!isConnected())
            {
                Logger.Error("SqlAccess.getBadgeTypeName() - Not connected.");
                return null;
            }
            string badgeTypeName = null;
            try
            {
                SqlCommand sqlCmd = new SqlCommand(SQL_GET_BADGE_TYPE_NAME_FOR_ID, m_Connection);
                sqlCmd.Parameters.Add("0", System.Data.SqlDbType.Int).Value = badgeTypeId;
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    object propVal = null;
                    // Should more than one row come back, the last row's name is returned.
                    while (sqlReader.Read())
                    {
                        propVal = getProperty("getBadgeTypeName", sqlReader, "Name");
                        if (!(System.DBNull.Value == propVal))
                        {
                            badgeTypeName = (string)propVal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.getBadgeTypeName() - Failed to query for badge id = {0}.", badgeTypeId);
                badgeTypeName = null;
            }
            return badgeTypeName;
        }

        #region internal members


        /// <summary>
        /// A connection counts as connected in any state except Closed, so Connecting and Broken
        /// also pass this check.
        /// </summary>
        internal bool isConnected()
        {
            return null != m_Connection && ConnectionState.Closed != m_Connection.State;
        }


        #endregion internal members



        #region private members


        /// <summary>
        /// Shared signature of constructCardHolder, constructBadge and constructPicture. Each
        /// returns the built object and reports through cardHolderId the owning cardholder's id as
        /// a string, which the callers use to check or group rows.
        /// </summary>
        private delegate T ConstructCredHolderPartDelegate<T>(SqlDataReader reader, out string cardHolderId);

        /// <summary>
        /// Builds a SqlConnection string from m_Properties. DbMachineName, DbName, DbUserName,
        /// DbPassword and DbUsesIntegratedSecurity are all required, and a missing one makes it
        /// return null. DbInstanceName is optional. A value of the wrong type makes a cast throw,
        /// which connect catches.
        /// </summary>
        private string getConnectionString(out string connStrForDebugLog)
        {
            connStrForDebugLog = null;
            if (null == m_Properties || 0 == m_Properties.Count)
            {
                Logger.Error("SqlAccess.getConnectionString() - No connection properties.");
                return null;
            }
            // https://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnectionstringbuilder.aspx
            //
            SqlConnectionStringBuilder connStrBuilder = new SqlConnectionStringBuilder();

            string dbInstanceName = null;
            if (m_Properties.ContainsKey("DbInstanceName"))
            {
                dbInstanceName = (string)m_Properties["DbInstanceName"];
            }
            if (m_Properties.ContainsKey("DbMachineName"))
            {
                // A blank instance name means the default instance, so the data source is only the
                // machine name; otherwise machine "dbhost" and instance "SQL1" give the data
                // source "dbhost\SQL1".
                if (string.IsNullOrWhiteSpace(dbInstanceName))
                {
                    connStrBuilder.DataSource = (string)m_Properties["DbMachineName"];
                }
                else
                {
                    // https://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnectionstringbuilder.datasource(v=vs.110).aspx
                    //
                    connStrBuilder.DataSource = string.Format("{0}\\{1}", (string)m_Properties["DbMachineName"], dbInstanceName);
                }
            }
            else
            {
                Logger.Error(string.Format(FMT_NO_CONN_PROPERTY, "DbMachineName"));
                return null;
            }
            if (m_Properties.ContainsKey("DbName"))
            {
                connStrBuilder.InitialCatalog = (string)m_Properties["DbName"];
            }
            else
            {
                Logger.Error(string.Format(FMT_NO_CONN_PROPERTY, "DbName"));
                return null;
            }
            if (m_Properties.ContainsKey("DbUserName"))
            {
                connStrBuilder.UserID = (string)m_Properties["DbUserName"];
            }
            else
            {
                Logger.Error(string.Format(FMT_NO_CONN_PROPERTY, "DbUserName"));
                return null;
            }
            if (m_Properties.ContainsKey("DbPassword"))
            {
                connStrBuilder.Password = (string)m_Properties["DbPassword"];
            }
            else
            {
                Logger.Error(string.Format(FMT_NO_CONN_PROPERTY, "DbPassword"));
                return null;
            }
            if (m_Properties.ContainsKey("DbUsesIntegratedSecurity"))
            {
                // When this is true, SqlClient uses Windows credentials, and the user id and
                // password set above are not used to log in.
                connStrBuilder.IntegratedSecurity = (bool)m_Properties["DbUsesIntegratedSecurity"];
            }
            else
            {
                Logger.Error(string.Format(FMT_NO_CONN_PROPERTY, "DbUsesIntegratedSecurity"));
                return null;
            }

            // https://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlconnectionstringbuilder.multipleactiveresultsets.aspx
            //
            connStrBuilder.MultipleActiveResultSets = true;

            // The real string is taken before the password is masked below; masking changes only
            // the builder, not this captured string.
            string connectionString = connStrBuilder.ConnectionString;
            if (string.IsNullOrWhiteSpace(connStrBuilder.Password))
            {
                connStrForDebugLog = connectionString;
            }
            else
            {
                // The mask keeps the length and hides the characters: a 6-character password shows
                // as "######" in the debug copy.
                connStrBuilder.Password = new string('#', connStrBuilder.Password.Length);
                connStrForDebugLog = connStrBuilder.ConnectionString;
            }
            return connectionString;
        }


        /// <summary>
        /// Assumes a personId-centric query
        /// </summary>
        private bool constructCredHolderPart<T>(string fnName, string typeDescr, string sqlStmt, int personId, bool singleInstance, ConstructCredHolderPartDelegate<T> exec, out List<T> instances, out T instance)
        {
            // Both outputs are set first so that every early return leaves instances null and
            // instance at its default.
            instances = null;
            instance = default(T);
            if (string.IsNullOrWhiteSpace(sqlStmt))
            {
                Logger.Error("SqlAccess.{0}() - Invalid sql statement.", fnName);
                return false;
            }
            if (null == exec)
            {
                Logger.Error("SqlAccess.{0}() - Null delegate.", fnName);
                return false;
            }
            try
            {
                SqlCommand sqlCmd = new SqlCommand(sqlStmt, m_Connection);
                // The person id fills the @0 placeholder, which each per-person query used here
                // must contain.
                sqlCmd.Parameters.Add(new SqlParameter("0", personId));
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    string cardHolderId = null;
                    while (sqlReader.Read())
                    {
                        // The last row built stays in instance, so in list mode it ends up holding
                        // the final item added to instances.
                        instance = exec(sqlReader, out cardHolderId);
                        // A single row that fails to build fails the whole call, so a cardholder
                        // is never returned with only part of its badges or pictures.
                        if (null == instance)
                        {
                            Logger.Error("SqlAccess.{0}() - Failed to construct a {1} instance.", fnName, typeDescr);
                            return false;
                        }

                        // verify cardHolderId == personId!
                        //
                        if (null == cardHolderId || int.Parse(cardHolderId) != personId)
                        {
                            Logger.Error("SqlAccess.{0}() - Got an unexpected cardholder id. Person id = \"{1}\", cardholder id = \"{2}\".", fnName, personId, cardHolderId);
                            return false;
                        }

                        // Single-instance mode keeps only the first row and never creates the
                        // list, so instances stays null.
                        if (singleInstance)
                        {
                            break;
                        }
                        // The list is created lazily, so zero rows leave instances null while
                        // still returning true.
                        if (null == instances)
                        {
                            instances = new List<T>();
                        }
                        instances.Add(instance);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SqlAccess.{0}() - Failed to query for {1} info.", fnName, typeDescr);
                return false;
            }
        }


        /// <summary>
        /// Copies reader and panel columns into a new ReaderSupplInfo. Null columns keep the
        /// object's defaults; only a null reader returns null.
        /// </summary>
        private ReaderSupplInfo constructReaderSupplInfo(SqlDataReader reader)
        {
            if (null == reader)
            {
                Logger.Error("SqlAccess.constructReaderSupplInfo() - Null reader.");
                return null;
            }
            ReaderSupplInfo supplInfo = new ReaderSupplInfo();
            object propVal = getProperty("constructReaderSupplInfo", reader, "READERDESC");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.Description = (string)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "PanelTypeName");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.PanelTypeName = (string)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "PANELID");
            if (!(System.DBNull.Value == propVal))
            {
                // Each cast unboxes, so it requires the exact stored type (short here); a
                // different column type throws, and the calling query reports failure.
                supplInfo.PanelId = (short)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "READERID");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.ReaderId = (short)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "READER_NUMBER");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.ReaderNumber = (int)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "PORTNUM");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.Port = (short)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "COMMADDR");
            if (!(System.DBNull.Value == propVal))
            {
                // The panel address goes through castToInt because it may come back as either a
                // short or an int.
                supplInfo.PanelAddress = castToInt(propVal);
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "STRIKETIME");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.StrikeTime = (short)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "OPENTIME");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.HeldOpenTime = (int)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "ADA_STRIKETIME");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.ExtendedStrikeTime = (int)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "ADA_HELDTIME");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.ExtendedOpenTime = (int)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "TIMEATT");
            if (!(System.DBNull.Value == propVal))
            {
                // One time-attendance value sets both flags: it can mark an entrance or an exit
                // reader, never both, and any other value clears both.
                int timeAttendanceVal = (int)propVal;
                supplInfo.IsEntranceReader = (int)Reader.TTimeAttendanceType.Entrance == timeAttendanceVal;
                supplInfo.IsExitReader = (int)Reader.TTimeAttendanceType.Exit == timeAttendanceVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "PAIRMASTER");
            if (!(System.DBNull.Value == propVal))
            {
                // Only the value 1 counts as true; any other number, including 2, gives false.
                supplInfo.PairMaster = (short)propVal == 1;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "PAIRSLAVE");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.PairSlave = (short)propVal == 1;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "CTRLTYPE");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.CtrlType = (short)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "OFFLNMODE");
            if (!(System.DBNull.Value == propVal))
            {
                // The short is cast straight to the enum, so values without a named member are
                // kept as they are, not rejected.
                supplInfo.OfflineMode = (Reader.TReaderMode)(short)propVal;
            }
            propVal = getProperty("constructReaderSupplInfo", reader, "ACCESSMODE");
            if (!(System.DBNull.Value == propVal))
            {
                supplInfo.OnlineMode = (Reader.TReaderMode)(short)propVal;
            }
            return supplInfo;
        }


        /// <summary>
        /// Copies one row of SQL_GET_LOGGED_EVENTS into a LoggedEvent, using the aliases in that
        /// query such as EventId, Time and BadgeId.
        /// </summary>
        private LoggedEvent constructLoggedEvent(SqlDataReader reader)
        {
            if (null == reader)
            {
                Logger.Error("SqlAccess.constructLoggedEvent() - Null reader.");
                return null;
            }
            LoggedEvent loggedEvent = new LoggedEvent();
            object propVal = getProperty("constructLoggedEvent", reader, "EventDescr");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.Description = (string)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "EventTypeDescr");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.EventTypeDescription = (string)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "EventId");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.Id = (int)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "AlarmId");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.AlarmId = (int)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "Time");
            if (!(System.DBNull.Value == propVal))
            {
                // Note conversion!
                //
                loggedEvent.TimeOccurred = ((DateTime)propVal).ToLocalTime();
            }
            propVal = getProperty("constructLoggedEvent", reader, "PanelId");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.PanelId = (short)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "DeviceId");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.DeviceId = (short)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "InputDeviceId");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.InputDeviceId = (short)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "Type");
            if (null != propVal)
            {
                loggedEvent.Type = (LoggedEvent.TEventType)(short)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "SubType");
            if (!(System.DBNull.Value == propVal))
            {
                loggedEvent.SubType = (short)propVal;
            }
            propVal = getProperty("constructLoggedEvent", reader, "BadgeId");
            if (!(System.DBNull.Value == propVal))
            {
                // BadgeId is read as long, to match the 64-bit card number that
                // getCardHolderIdForCardNumber binds as BigInt.
                loggedEvent.BadgeId = (long)propVal;
            }
            return loggedEvent;
        }


        /// <summary>
        /// Builds a CardHolder from an emp row joined with its UDFEMP row. Every column in the row,
        /// named fields included, is also copied into Properties as a string. A missing id returns
        /// null.
        /// </summary>
        private CardHolder constructCardHolder(SqlDataReader reader, out string cardHolderId)
        {
            cardHolderId = null;
            if (null == reader)
            {
                Logger.Error("SqlAccess.constructCardHolder() - Null reader.");
                return null;
            }
            object propVal = getProperty("constructCardHolder", reader, "Id");
            if (!(System.DBNull.Value == propVal))
            { 
                // convert to string
                // 
                cardHolderId = ((int)propVal).ToString();
            }
            else
            {
                Logger.Error("SqlAccess.constructCardHolder() - No cardholder id value.");
                return null;
            }
            CardHolder cardHolder = new CardHolder();
            propVal = getProperty("constructCardHolder", reader, "FirstName");
            if (!(System.DBNull.Value == propVal))
            {
                cardHolder.FirstName = (string)propVal;
            }
            propVal = getProperty("constructCardHolder", reader, "LastName");
            if (!(System.DBNull.Value == propVal))
            {
                cardHolder.LastName = (string)propVal;
            }
            propVal = getProperty("constructCardHolder", reader, "MidName");
            if (!(System.DBNull.Value == propVal))
            {
                cardHolder.MiddleName = (string)propVal;
            }
            propVal = getProperty("constructCardHolder", reader, "SSNO");
            if (!(System.DBNull.Value == propVal))
            {
                cardHolder.IdentificationNumber = (string)propVal;
            }
            propVal = getProperty("constructCardHolder", reader, "LastChanged");
            if (!(System.DBNull.Value == propVal))
            {
                // Note conversion!
                //
                cardHolder.LastModified = ((DateTime)propVal).ToLocalTime();
            }
            propVal = getProperty("constructCardHolder", reader, "AllowedVisitors");
            if (!(System.DBNull.Value == propVal))
            {
                cardHolder.AllowedVisitors = Utils.intToBool((short)propVal);
            }

            string columnName = null;
            object columnValue = null;
            // Columns are copied in result order, and the key is the column name, so when two
            // columns share a name (both emp and UDFEMP carry ID) the later one overwrites the
            // earlier one.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columnName = reader.GetName(i);
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    Logger.Error("SqlAccess.constructCardHolder() - Null/blank user-defined field name. Will skip this field.");
                    continue;
                }
                columnValue = reader[i];
                columnValue = evalListBuilderField(columnName, columnValue);
                // A DBNull column is not an int, so evalListBuilderField returns it unchanged, and
                // DBNull's ToString gives an empty string, not null; null is stored only when
                // evalListBuilderField returned null.
                cardHolder.Properties[columnName] = (null == columnValue) ? null : columnValue.ToString();  // Primitives are delegated to string
            }
            // The instance id embeds the local machine name, not the database server: on machine
            // "HOST" with id "42" it reads \\HOST\ROOT\OnGuard:Lnl_Cardholder.ID="42".
            cardHolder.InstanceId = string.Format("\\\\{0}\\ROOT\\OnGuard:Lnl_Cardholder.ID=\"{1}\"", System.Environment.MachineName, cardHolderId);
            return cardHolder;
        }


        /// <summary>
        /// Obtains the value of a list-builder field (for all onguard versions).
        /// </summary>
        private object evalListBuilderField(string fieldName, object fieldValue)
        {
            // Only boxed int values of 10000 or more are looked up; every other value, including
            // short, long and DBNull, is returned as it is.
            if (null == fieldValue || !(fieldValue is int) || (int)fieldValue < 10000)
            {
                // Not what we're looking for
                //
                return fieldValue;
            }
            // The column name is used as a table name inside brackets, with any ']' doubled so the
            // name stays one quoted identifier; the value is an int, so its formatted text holds
            // only digits and an optional minus sign.
            string sqlStmt = string.Format("select t.Name from [{0}] t where t.Id = {1}", (fieldName ?? string.Empty).Replace("]", "]]"), (int)fieldValue);
            try
            {
                // This command runs on the same connection while the caller's reader is still
                // open, which works only because getConnectionString enables multiple active
                // result sets.
                SqlCommand sqlCmd = new SqlCommand(sqlStmt, m_Connection);
                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        object propVal = getProperty("getListValue", sqlReader, "Name");
                        // Only the first row matters: a DBNull name gives null, and no row at all
                        // leaves the original number, so 10001 with no match stays 10001.
                        fieldValue = (System.DBNull.Value != propVal) ? propVal : null;
                        break;
                    }
                    return fieldValue;
                }
            }
            catch (Exception)
            {
                // Any failure, such as a column name with no matching table, falls back to the
                // original value so one odd field does not stop the cardholder from loading.
                return fieldValue;
            }
        }

       
        /// <summary>
        /// <para>
        /// Sets the property values of the <code>elrevex.onguard.data.Badge</code> created and returns it.
        /// </para>
        /// 
        /// <para>
        /// The card-holder id that relates this badge to a card-holder is returned in <code>cardHolderId</code>.
        /// The goal is for the caller to create the card-holder instance view that value.
        /// </para>
        /// </summary>
        private Badge constructBadge(SqlDataReader reader, out string cardHolderId)
        {
            cardHolderId = null;
            if (null == reader)
            {
                Logger.Error("SqlAccess.constructBadge() - Null reader.");
                return null;
            }
            // A badge without an owner id or without a badge key cannot be placed or identified,
            // so both are required and either one missing returns null.
            object propVal = getProperty("constructBadge", reader, "EmpId");
            if (!(System.DBNull.Value == propVal))
            {
                // convert to string
                //
                cardHolderId = ((int)propVal).ToString();
            }
            else
            {
                Logger.Error("SqlAccess.constructBadge() - No cardholder id value.");
                return null;
            }
            int badgeKey = 0;
            propVal = getProperty("constructBadge", reader, "BadgeKey");
            if (!(System.DBNull.Value == propVal))
            {
                badgeKey = (int)propVal;
            }
            else
            {
                Logger.Error("SqlAccess.constructBadge() - No badge key value.");
                return null;
            }
            Badge badge = new Badge();
            propVal = getProperty("constructBadge", reader, "Id");
            if (!(System.DBNull.Value == propVal))
            {
                // BadgeNum is a 64-bit number, read from the badge's Id column.
                badge.BadgeNum = (long)propVal;
            }
            propVal = getProperty("constructBadge", reader, "BadgeTypeName");
            if (!(System.DBNull.Value == propVal))
            {
                badge.BadgeTypeClass = (string)propVal;
            }
            propVal = getProperty("constructBadge", reader, "Activate");
            if (!(System.DBNull.Value == propVal))
            {
                // Note conversion!
                //
                badge.Activate = ((DateTime)propVal).ToLocalTime();
            }
            propVal = getProperty("constructBadge", reader, "Deactivate");
            if (!(System.DBNull.Value == propVal))
            {
                // Note conversion!
                //
                badge.Deactivate = ((DateTime)propVal).ToLocalTime();
            }
            propVal = getProperty("constructBadge", reader, "Deadbolt_Override");
            if (!(System.DBNull.Value == propVal))
            {
                badge.DeadboltOverride = Utils.intToBool((short)propVal);
            }
            propVal = getProperty("constructBadge", reader, "DEST_EXEMPT");
            if (!(System.DBNull.Value == propVal))
            {
                badge.DestinationExempt = Utils.intToBool((short)propVal);
            }
            propVal = getProperty("constructBadge", reader, "EXTEND_STRIKE_HELD");
            if (!(System.DBNull.Value == propVal))
            {
                badge.ExtendedStrikeHeldTimes = Utils.intToBool((short)propVal);
            }
            propVal = getProperty("constructBadge", reader, "LASTCHANGED");
            if (!(System.DBNull.Value == propVal))
            {
                // Note conversion!
                //
                badge.LastChanged = ((DateTime)propVal).ToLocalTime();
            }
            propVal = getProperty("constructBadge", reader, "LASTPRINT");
            if (!(System.DBNull.Value == propVal))
            {
                // Note conversion!
                //
                badge.LastPrinted = ((DateTime)propVal).ToLocalTime();
            }
            propVal = getProperty("constructBadge", reader, "PASSAGE_MODE");
            if (!(System.DBNull.Value == propVal))
            {
                badge.IsPassageMode = Utils.intToBool((short)propVal);
            }
            propVal = getProperty("constructBadge", reader, "PRINTS");
            if (!(System.DBNull.Value == propVal))
            {
                badge.NumTimesPrinted = (int)propVal;
            }
            propVal = getProperty("constructBadge", reader, "Status");
            if (!(System.DBNull.Value == propVal))
            {
                // Active is true only when Status equals Badge.TStatus.Active; every other status,
                // and a null status, leaves it false or at the default.
                badge.Active = (int)Badge.TStatus.Active == (int)propVal;
            }
            // The badge key, not the badge number, identifies the instance: key 7 on machine
            // "HOST" gives \\HOST\ROOT\OnGuard:Lnl_Badge.BADGEKEY="7".
            badge.InstanceId = string.Format("\\\\{0}\\ROOT\\OnGuard:Lnl_Badge.BADGEKEY=\"{1}\"", System.Environment.MachineName, badgeKey);
            return badge;
        }


        /// <summary>
        /// Builds a Picture from one MMOBJS row. The owner's id is required; Type and the image
        /// bytes are optional.
        /// </summary>
        private Picture constructPicture(SqlDataReader reader, out string cardHolderId)
        {
            cardHolderId = null;
            if (null == reader)
            {
                Logger.Error("SqlAccess.constructPicture() - Null reader.");
                return null;
            }
            object propVal = getProperty("constructPicture", reader, "EmpId");
            if (!(System.DBNull.Value == propVal))
            {
                cardHolderId = ((int)propVal).ToString();
            }
            else
            {
                Logger.Error("SqlAccess.constructPicture() - No cardholder id value.");
                return null;
            }
            Picture picture = new Picture();
            propVal = getProperty("constructPicture", reader, "Type");
            if (!(System.DBNull.Value == propVal))
            {
                // A null Type leaves the picture's default type, and that default is what the
                // instance id below then embeds.
                picture.Type = (Picture.TPictureType)((int)propVal);
            }
            propVal = getProperty("constructPicture", reader, "LNL_BLOB");
            if (!(System.DBNull.Value == propVal))
            {
                picture.Bytes = (byte[])propVal;
            }
            // The instance id names the picture by type, the object kind from
            // Constants.WMI_OBJECT_TYPE_PHOTO, and the person id, so two pictures of the same type
            // for one person get the same id.
            picture.InstanceId = string.Format("\\\\{0}\\ROOT\\OnGuard:Lnl_MultimediaObject.DataType=\"{1}\",ObjectType=\"{2}\",PersonID=\"{3}\"", System.Environment.MachineName, (int)picture.Type, Constants.WMI_OBJECT_TYPE_PHOTO, cardHolderId);
            return picture;
        }


        /// <summary>
        /// Adds one LoggedEvent per row, in the query's ascending-time order, to the caller's list.
        /// It does not clear the list; getHardwareLoggedEvents does that first.
        /// </summary>
        private void processLoggedEvents(SqlCommand sqlCmd, List<LoggedEvent> loggedEvents)
        {
            if (null == sqlCmd)
            {
                Logger.Error("SqlAccess.constructLoggedEvents() - Null sql command.");
                return;
            }
            LoggedEvent loggedEvent = null;
            // Any exception here propagates to getHardwareLoggedEvents, which turns it into a
            // false result.
            using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
            {
                while (sqlReader.Read())
                {
                    loggedEvent = constructLoggedEvent(sqlReader);
                    if (null != loggedEvent)
                    {
                        loggedEvents.Add(loggedEvent);
                    }
                }
            }
        }


        /// <summary>
        /// Unboxing must match the stored type exactly, so a short is tried first and an int
        /// second: a boxed short 5 returns 5 from the first cast, and a boxed int 5 fails it and
        /// returns from the second. Any other type throws from the second cast.
        /// </summary>
        private int castToInt(object value)
        {
            if (System.DBNull.Value == value)
            {
                return 0;
            }
            try
            {
                return (short)value;
            }
            catch (System.InvalidCastException)
            {
                return (int)value;
            }
        }


        /// <summary>
        /// Reads one column by name. A bad argument or a lookup failure, such as a column absent
        /// from the result, returns DBNull instead of throwing, so callers handle a missing column
        /// the same way as a null value. Only a debug message is logged.
        /// </summary>
        private object getProperty(string fnName, SqlDataReader reader, string propName)
        {
            if (null == reader || string.IsNullOrWhiteSpace(fnName) || string.IsNullOrWhiteSpace(propName))
            {
                Logger.Error("SqlAccess.getProperty() - Invalid args. Called from {0}().", fnName);
                return System.DBNull.Value;
            }
            try
            {
                return reader[propName];
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "{0}() - Failed to get value for property named \"{1}\".", fnName, propName);
                return System.DBNull.Value;
            }
        }

        /// <summary>
        /// Set once by the constructor; getConnectionString reads the database settings from it,
        /// and getHardwareLoggedEvents reads EventCommandTimeout.
        /// </summary>
        private Dictionary<string, object> m_Properties;
        /// <summary>
        /// Null until connect succeeds in creating a connection; disconnect sets it back to null,
        /// and every query runs on it.
        /// </summary>
        private SqlConnection m_Connection = null;

        private const string SQL_READER_SUPPL_INFO = "select r.PANELID, pt.Name as PanelTypeName, r.READERID, r.READER_NUMBER, "
            + " r.READERDESC, r.PORTNUM, r.COMMADDR, r.STRIKETIME, r.OPENTIME, r.ADA_STRIKETIME, r.ADA_HELDTIME, r.TIMEATT, r.PAIRMASTER, r.PAIRSLAVE, r.CTRLTYPE, r.OFFLNMODE, r.ACCESSMODE"
            + " from [READER] as r inner join [ACCESSPANE] as p on p.PANELID = r.PANELID inner join [PANELTYPE] as pt on p.PANELTYPE = pt.PANELTYPEID";
        /// <summary>
        /// The same select as above, ordered by panel, port, address and reader number; the
        /// returned SortedSet reorders the rows by its own comparer anyway.
        /// </summary>
        private const string SQL_GET_ALL_READER_SUPPL_INFO = "select r.PANELID, pt.Name as PanelTypeName, r.READERID, r.READER_NUMBER, "
            + " r.READERDESC, r.PORTNUM, r.COMMADDR, r.STRIKETIME, r.OPENTIME, r.ADA_STRIKETIME, r.ADA_HELDTIME, r.TIMEATT, r.PAIRMASTER, r.PAIRSLAVE, r.CTRLTYPE, r.OFFLNMODE, r.ACCESSMODE"
            + " from [READER] as r inner join [ACCESSPANE] as p on p.PANELID = r.PANELID inner join [PANELTYPE] as pt on p.PANELTYPE = pt.PANELTYPEID"
            + " order by r.PanelId, r.PORTNUM, r.COMMADDR, r.READER_NUMBER";
        private const string SQL_GET_A_READER_SUPPL_INFO = "select r.PANELID, pt.Name as PanelTypeName, r.READERID, r.READER_NUMBER, "
            + " r.READERDESC, r.PORTNUM, r.COMMADDR, r.STRIKETIME, r.OPENTIME, r.ADA_STRIKETIME, r.ADA_HELDTIME, r.TIMEATT, r.PAIRMASTER, r.PAIRSLAVE, r.CTRLTYPE, r.OFFLNMODE, r.ACCESSMODE"
            + " from [READER] as r inner join [ACCESSPANE] as p on p.PANELID = r.PANELID inner join [PANELTYPE] as pt on p.PANELTYPE = pt.PANELTYPEID"
            + " where r.PANELID = @0 and r.READERID = @1";
        private const string SQL_SUB_CLAUSE = "e.SERIALNUM as EventId, e.DEVID as DeviceId, e.MACHINE as PanelId, "
            + " e.INPUTDEVID as InputDeviceId, e.CARDNUM as BadgeId, "
            + " e.event_time_utc as Time, e.EVENTTYPE as Type, e.EVENTID as SubType, "
            + " et.EVTDESCR as EventTypeDescr, evt.EVDESCR as EventDescr, eal.ALID as AlarmId"
            + " from EVENTS e inner join "
            + " EVENT evt on ( e.EVENTID = evt.EVID and e.EVENTTYPE = evt.EVTYPEID ) inner join "
            + " EVENTYPE et on e.EVENTTYPE = et.EVTYPEID left outer join "
            + " EVTALMLINK eal on ( e.EVENTTYPE = eal.EVTYPEID and e.EVENTID = eal.EVID ) ";
        private const string SQL_GET_LOGGED_EVENTS = "select e.SERIALNUM as EventId, e.DEVID as DeviceId, e.MACHINE as PanelId, "
            + " e.INPUTDEVID as InputDeviceId, e.CARDNUM as BadgeId, "
            + " e.event_time_utc as Time, e.EVENTTYPE as Type, e.EVENTID as SubType, "
            + " et.EVTDESCR as EventTypeDescr, evt.EVDESCR as EventDescr, eal.ALID as AlarmId"
            + " from EVENTS e inner join "
            + " EVENT evt on ( e.EVENTID = evt.EVID and e.EVENTTYPE = evt.EVTYPEID ) inner join "
            + " EVENTYPE et on e.EVENTTYPE = et.EVTYPEID left outer join "
            + " EVTALMLINK eal on ( e.EVENTTYPE = eal.EVTYPEID and e.EVENTID = eal.EVID )"
            + " where e.EVENT_TIME_UTC >= @0 and e.EVENT_TIME_UTC < @1 order by e.EVENT_TIME_UTC asc";

        private const string SQL_GET_CARD_HOLDER_ID_FOR_CARD_NUM = "select b.EMPID as CardholderId from BADGE b where b.ID = @0";

        private const string SQL_GET_EVENT_CATEGORIES = "select * from EVENTYPE order by EVTYPEID";
        /// <summary>
        /// Orders by category and then by sub id, so getEventTypes returns types grouped by
        /// category.
        /// </summary>
        private const string SQL_GET_EVENT_TYPES = "select * from EVENT order by EVTYPEID, EVID";
        private const string SQL_GET_BADGE_TYPE_NAME_FOR_ID = "select Name from BADGETYP where ID = @0";


        /// <summary>
        /// Lists alarm mask groups joined to their links and to the event text, one row per link,
        /// ordered by group id.
        /// </summary>
        private const string SQL_GET_ALL_MASK_GROUPS = "select g.AlarmMaskGroupId as GroupId, g.Name, "
            + "  g.Entry_Delay, g.Exit_Delay, g.MaxIndivMask, g.Mask_Group_Type, "
            + "  g.PanelId, gl.DeviceId, gl.InputId, e.EvDescr, gl.Point_Type, "
            + "  gl.Point_Mode, gl.Is_Chime_Enabled, gl.Entry_Delay_Type from [ALARMMASKGROUP] g inner join "
            + "  [ALARMMASKGROUPLINK] gl on "
            + "    gl.ALARMMASKGROUPID = g.ALARMMASKGROUPID inner join "
            + "  [EVENT] e on e.EVENTID = gl.EventId order by GroupId";


        /// <summary>
        /// maybe more than one badge per cardholder.
        /// </summary>
        private const string SQL_ACTIVE_CARDHOLDERS_CLAUSE = "from emp e inner join badge b on b.EMPID = e.ID where b.STATUS = 1";
        private const string SQL_GET_IDS_OF_ACTIVE_CARDHOLDERS = "select e.Id from emp e inner join badge b on b.EMPID = e.ID where b.STATUS = 1";
        /// <summary>
        /// One row per active badge, so a person with several active badges appears more than once;
        /// getActiveCredentialHolders merges these by id.
        /// </summary>
        private const string SQL_GET_ACTIVE_CARDHOLDERS = "select e.*, udfe.* from emp e inner join badge b on b.EMPID = e.ID left outer join UDFEMP udfe on udfe.ID = e.ID where b.STATUS = 1";
        /// <summary>
        /// The subquery picks cardholders with any active badge, and the outer query then returns
        /// all of their badges, whatever each badge's status.
        /// </summary>
        private const string SQL_GET_ACTIVE_CARDHOLDER_BADGES = "select b.*, bt.Name as BadgeTypeName from badge b inner join BadgeTyp bt on b.Type = bt.Id where b.EMPID in ( select e.Id from emp e inner join badge b on b.EMPID = e.ID where b.STATUS = 1 )";
        /// <summary>
        /// Limited to Object 1 and picture types 0 and 1, the same filter the per-person picture
        /// query uses.
        /// </summary>
        private const string SQL_GET_ACTIVE_CARDHOLDER_PICTURES = "select mmo.* from MMOBJS mmo where mmo.EMPID in ( select e.Id from emp e inner join badge b on b.EMPID = e.ID where b.STATUS = 1 ) and mmo.Object = 1 and ( mmo.Type = 0 or mmo.Type = 1 )";

        /// <summary>
        /// emp columns come before UDFEMP columns, and the left join keeps a cardholder with no
        /// UDFEMP row; all of that row's UDFEMP columns are then null.
        /// </summary>
        private const string SQL_GET_CARDHOLDER_INFO = "select e.*, udfe.* from emp e left outer join UDFEMP udfe on udfe.ID = e.ID where e.ID = @0";
        /// <summary>
        /// Joins emp only to filter by person id; the inner join to BadgeTyp drops any badge whose
        /// type has no entry.
        /// </summary>
        private const string SQL_GET_CARDHOLDER_BADGES = "select b.*, bt.Name as BadgeTypeName from badge b inner join BadgeTyp bt on b.Type = bt.Id inner join emp e on b.EMPID = e.ID where e.ID = @0";
        private const string SQL_GET_CARDHOLDER_PICTURES = "select mmo.* from MMOBJS mmo inner join emp e on e.ID = mmo.EMPID where mmo.Object = 1 and ( mmo.Type = 0 or mmo.Type = 1 ) and e.ID = @0";
        #endregion private members


        #region private constants


        /// <summary>
        /// The {0} is replaced by the name of the missing property, such as DbName.
        /// </summary>
        private const string FMT_NO_CONN_PROPERTY = "SqlAccess.getConnectionString() - No \"{0}\" property.";
        private const int MASK_GROUP_TYPE_ALARM = 0;
        private const int MASK_GROUP_TYPE_INTRUSION = 1;


        #endregion private constants
    }
}
