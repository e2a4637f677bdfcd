using System;
using System.Reflection;

namespace ZalriVia
{
    /// <summary>
    /// Provides description two string conversion additions to related enum's.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Changes an enum value into its string representation as stated in its description attribute.
        /// </summary>
        public static string ToDescription(this Enum enumerator)
        {
            // Falls back to the enum's name when no Description attribute exists, for example for
            // a combined flags value that has no member.
            Type type = enumerator.GetType();
            MemberInfo[] memInfo = type.GetMember(enumerator.ToString());
            if (memInfo != null && memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(ZalriVia.Description), false);
                if (attrs != null && attrs.Length > 0)
                    return ((ZalriVia.Description)attrs[0]).Text;
            }
            return enumerator.ToString();
        } //ToDescription
    }
}
