/*
 * Converts OnGuard credential holder objects into the ACM plugin's credential holder and search
 * result types. The full conversion turns badge numbers and selected cardholder properties into a
 * property list. Both conversions share the role list built by getCredHolderRoles and pass the
 * picture id, or null when there is no picture. If the holder or its CardHolder is null, the full
 * conversion logs an error and returns null.
 */
using Milestone.ACMServer.Plugins;
using Milestone.DotNet.Logging;
using System.Collections.Generic;

using ElrevexData = elrevex.onguard.data;

namespace OnGuard.SDK
{
    internal static class CredentialHolderExtensions
    {
        /// <summary>
        /// One logger is shared by every conversion in this class.
        /// </summary>
        static ILog Logger = LogManager.GetLogger(typeof(CredentialHolderExtensions));

        internal static ACMSCredentialHolder ToAcmsCredHolder(this ElrevexData.CredentialHolder credHolder)
        {
            // Callers of ToAcmsCredHolder must handle a null result, which is returned here.
            if (null == credHolder || null == credHolder.CardHolder)
            {
                Logger.Error("CredentialHolderExtensions.ToAcmsCredHolder() - Invalid args.");
                return null;
            }

            // Badge numbers are joined with ", ", so badges 101 and 205 give "101, 205". When
            // there are no badges the string stays empty. The blank check detects the first badge,
            // which avoids a leading separator.
            string badgeListStr = "";
            if (credHolder.Badges != null)
            {
                foreach (var badge in credHolder.Badges)
                {
                    if (string.IsNullOrWhiteSpace(badgeListStr))
                    {
                        badgeListStr = badge.BadgeNum.ToString();
                    }
                    else
                    {
                        badgeListStr = badgeListStr + ", " + badge.BadgeNum.ToString();
                    }
                }
            }

            List<ACMSProperty> properties = new List<ACMSProperty>();
            // BadgeNumbers is always the first property, even when its value is empty.
            properties.Add(new ACMSProperty("BadgeNumbers", badgeListStr));

            // Get details of cardholder to show in client UI.
            var propertyNamesToDisplay = Plugin.Instance.AcApi.getCredHolderPropsToDisplay(credHolder);
            string propertyValue = null;
            // The AC API supplies the names to show for this holder. Blank names are skipped, and
            // names missing from the cardholder's Properties are only warned about. The list
            // therefore holds only the values found, in the order the names were returned.
            foreach (var propertyName in propertyNamesToDisplay)
            {
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    Logger.Error("CredentialHolderExtensions.ToAcmsCredHolder() - Null/blank property name will be ignored.");
                    continue;
                }
                if (credHolder.CardHolder.Properties.TryGetValue(propertyName, out propertyValue))
                {
                    properties.Add(new ACMSProperty(propertyName, propertyValue));
                }
                else
                {
                    Logger.Warn("CredentialHolderExtensions.ToAcmsCredHolder() - No property named \"{0}\".", propertyName);
                }
            }

            // The id is turned into a string here, while the search result receives credHolder.Id
            // unconverted.
            return new ACMSCredentialHolder(credHolder.Id.ToString(),
                                            credHolder.CardHolder.FullName,
                                            getCredHolderRoles(credHolder),
                                            (null != credHolder.Picture)
                                                ? credHolder.Picture.Id
                                                : null,
                                            properties);
        }

        /// <summary>
        /// This is a lighter form for search lists, with no property lookup. It keeps the same
        /// picture and role rules as ToAcmsCredHolder.
        /// </summary>
        internal static ACMSCredentialHolderSearchResult ToAcmsCredHolderSearchResult(this ElrevexData.CredentialHolder credHolder)
        {
            return new ACMSCredentialHolderSearchResult(credHolder.Id,
                                                        credHolder.CardHolder.FullName,
                                                        (null != credHolder.Picture)
                                                            ? credHolder.Picture.Id
                                                            : null,
                                                        getCredHolderRoles(credHolder));
        }

        /// <summary>
        /// Collects distinct non-blank BadgeTypeClass values in badge order, so classes "Staff",
        /// "Staff", "Visitor" give ["Staff", "Visitor"]. With no badges, the list is empty.
        /// </summary>
        private static List<string> getCredHolderRoles(ElrevexData.CredentialHolder credHolder)
        {
            var roles = new List<string>();
            if (credHolder.Badges != null)
            {
                string badgeRoleName = null;
                foreach (ElrevexData.Badge badge in credHolder.Badges)
                {
                    badgeRoleName = badge.BadgeTypeClass;
                    if (!string.IsNullOrWhiteSpace(badgeRoleName) && !roles.Contains(badgeRoleName))
                    {
                        roles.Add(badgeRoleName);
                    }
                }
            }

            return roles;
        }
    }
}
