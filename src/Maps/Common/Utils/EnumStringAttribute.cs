using System;
using System.Reflection;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Enumerated String Attribute that allows adding a string attribute to an enum.
    /// Originally found here: https://stackoverflow.com/questions/479410/enum-tostring-with-user-friendly-strings 
    /// Down voted as EnumMember (DataContract) has to be close enough to our needs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumStringAttribute : Attribute
    {
        public string Name { get; private set; }

        public EnumStringAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Returns the Name of the first EnumStringAttribute on the enum member, or ToString() when
        /// there is none.
        /// </summary>
        public static string GetStringValue(Enum enumValue)
        {
            // For a value that is not a defined member, such as a combined flags value, ToString()
            // names no field and fi is null.
            FieldInfo fi = enumValue.GetType().GetField(enumValue.ToString());
            if (fi == null)
                return enumValue.ToString();

            EnumStringAttribute[] attributes =
                (EnumStringAttribute[])fi.GetCustomAttributes(typeof(EnumStringAttribute), false);
            if (attributes != null && attributes.Length > 0)
                return attributes[0].Name;
            return enumValue.ToString();
        }
    }
}
