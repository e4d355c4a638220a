/*
 * Provides reflection helpers. CopyProperties copies readable public property values onto
 * same-named writable properties of another object. GetPropValue follows a dotted property path
 * and returns null where the path breaks, and its generic overload casts that result.
 */
using System;
using System.Reflection;

namespace CalmeZa.Shared {
    public static class ReflectionExtensions {
        public static void CopyProperties(this object source, object destination) {
            // If any this null throw an exception
            if (source == null || destination == null)
                throw new Exception("Source or/and Destination Objects are null");
            // Getting the Types of the objects
            Type typeDest = destination.GetType();

            // Collect all the valid properties to map
            foreach (var property in source.GetType().GetProperties()) {
                if (!property.CanRead) {
                    continue;
                }

                var otherProperty = typeDest.GetProperty(property.Name);
                if (otherProperty == null) {
                    continue;
                }

                if (!otherProperty.CanWrite) {
                    continue;
                }

                // A property is skipped when its setter is private. Other non-public setters get
                // past this check, but GetSetMethod() below returns null for them.
                if (otherProperty.GetSetMethod(true) != null && otherProperty.GetSetMethod(true).IsPrivate) {
                    continue;
                }

                var setMethod = otherProperty.GetSetMethod();
                // Static setters are excluded, so only instance properties of the destination
                // receive values.
                if (setMethod == null || (setMethod.Attributes & MethodAttributes.Static) != 0) {
                    continue;
                }

                // Types must be assignable, and no conversion is attempted. For example, a string
                // source can fill an object property, but not the reverse.
                if (!otherProperty.PropertyType.IsAssignableFrom(property.PropertyType)) {
                    continue;
                }
                // Passed all tests, lets set the value
                otherProperty.SetValue(destination, property.GetValue(source, null), null);

            }
        }

        public static object GetPropValue(this object obj, string name) {
            // Example: "Invoice.Nip" reads Invoice and then Nip on its value. A null link or an
            // unknown name returns null instead of throwing.
            foreach (string part in name.Split('.')) {
                if (obj == null) {
                    return null;
                }

                Type type = obj.GetType();
                PropertyInfo info = type.GetProperty(part);
                if (info == null) {
                    return null;
                }

                obj = info.GetValue(obj, null);
            }
            return obj;
        }

        public static T GetPropValue<T>(this object obj, string name) {
            var val = obj.GetPropValue(name);
            // A broken path gives default(T). A value of another type makes the cast throw.
            return val == null ? default(T) : (T)val;
        }

    }
}
