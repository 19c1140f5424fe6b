/*
 * Reads an enum value's DescriptionAttribute text by reflection, returning null when there is
 * none.
 */
using System;
using System.ComponentModel;

namespace Zalnenor
{
    internal static class Extensions
    {
        internal static string GetDescription(this Enum enumValue)
        {
            string description = null;

            // ToString gives the member name. An undefined value or a flags combination matches no
            // member, so null is returned.
            var enumMemberInfo = enumValue.GetType().GetMember(enumValue.ToString());
            if ((null != enumMemberInfo) && (enumMemberInfo.Length > 0))
            {
                var descriptionAttribute = enumMemberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
                if ((null != descriptionAttribute) && (descriptionAttribute.Length > 0))
                {
                    description = descriptionAttribute[0].Description;
                }
            }

            return description;
        }
    }
}
