/*
 * Reads a named value out of an ExtensionDataObject, which holds the data members that a data
 * contract did not recognise. It reads that object's non-public members through reflection. It
 * returns null wherever an expected member is missing, so callers must handle null both for an
 * absent value and for a runtime without these members.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;

namespace Maps.Common.Utils
{
    public static class ExtensionDataObjectHelper
    {
        public static object GetMemberValue(ExtensionDataObject extensionObject, string dataMemberName)
        {
            // Members is a non-public property, so this depends on the framework's internal
            // layout, and a runtime that lacks the property yields null.
            PropertyInfo pi = typeof(ExtensionDataObject).GetProperty("Members", BindingFlags.Instance | BindingFlags.NonPublic);
            // this is a .Net 3.5 compatibility issue. Members is there in 3.5.1 but not in 3.5 - this is how we can
            // check for that
            if (pi == null)
                return null;

            IList members = (IList)pi.GetValue(extensionObject, null);
            if (members == null)
                return null;

#pragma warning disable IDE0008 // Use explicit type
            for (var i = 0; i < members.Count; i++)
            {
                PropertyInfo pi_member_name = members[i].GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (pi_member_name == null)
                    continue;

                string value = (string)pi_member_name.GetValue(members[i], null);
#pragma warning restore IDE0008 // Use explicit type

                // Names are compared with ordinal, case-sensitive equality, and the first matching
                // member that yields a non-null value is returned.
                if (value != null && value == dataMemberName)
                {
                    PropertyInfo pi_member_value = members[i].GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (pi_member_value == null)
                        continue;

#pragma warning disable IDE0008 // Use explicit type
                    // The member's Value is itself an object whose own public Value property holds
                    // the data, so a second lookup follows.
                    object valueobj = pi_member_value.GetValue(members[i], null);
#pragma warning restore IDE0008 // Use explicit type
                    if (valueobj != null)
                    {
                        PropertyInfo pi_member_value_value = valueobj.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                        // A match whose value lacks that property or holds null does not end the
                        // search, so later members with the same name are still tried.
                        if (pi_member_value_value == null)
                            continue;

                        object result = pi_member_value_value.GetValue(valueobj, null);
                        if (result != null)
                            return result;
                    }
                }
            }

            return null;
        }
    }
}
