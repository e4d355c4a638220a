/*
 * Reads attributes declared on enum members through reflection, so GetDescription returns a
 * member's DescriptionAttribute text or falls back to the member name.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace CalmeZa.Shared {
    public static class EnumHelper {
        public static T GetAttribute<T>(this Enum value) where T : Attribute {
            var type = value.GetType();
            var memberInfo = type.GetMember(value.ToString());
            // The value must be a named member of its enum, because an undefined value's name is
            // its digits and then no member is found.
            var attributes = memberInfo[0].GetCustomAttributes(typeof(T), false);

            return attributes.Length > 0
              ? (T)attributes[0]
              : null;
        }

        public static string GetDescription(this Enum value) {
            var attribute = value.GetAttribute<DescriptionAttribute>();
            return attribute != null ? attribute.Description : value.ToString();
        }
    }
}
