/*
 * Returns the text of an enum value's DescriptionAttribute, falling back to its ToString name.
 */
using System;
using System.Reflection;
using System.ComponentModel;

namespace Maps.Common.Extensions
{

    public static class EnumExtensions
    {
        static public string GetDescription(this Enum enumValue)
        {
            // Looks up the member named by ToString. For combined flag values, or numbers with no
            // named member, the lookup finds nothing and the plain ToString text is returned.
            MemberInfo[] memInfo = enumValue.GetType().GetMember(enumValue.ToString());
            if (memInfo.Length > 0)
            {
                // Only attributes declared directly on the member are read, and the first one
                // wins.
                object[] attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0)
                {
                    return ((DescriptionAttribute)attributes[0]).Description;
                }
            }
            return enumValue.ToString();
        }
    }
}
