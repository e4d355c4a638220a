using System.ComponentModel.DataAnnotations;

namespace CalmeZa.Shared.DataValidation
{
    /// <summary>
    /// Pole wymagane tylko wtedy, gdy inna właściwość obiektu ma podaną wartość.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RequiredIfAttribute : ValidationAttribute
    {
        private readonly string _propertyName;
        private readonly object _value;

        public RequiredIfAttribute(string propertyName, object value)
        {
            _propertyName = propertyName;
            _value = value;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // An unknown property name yields null, so the field is then required only when the
            // expected value is null.
            var other = validationContext.ObjectType.GetProperty(_propertyName)?.GetValue(validationContext.ObjectInstance);
            // Equals also compares the boxed types, so an int 1 never equals a long 1 or an enum
            // member.
            if (!Equals(other, _value))
                return ValidationResult.Success;

            // Whitespace-only strings count as missing, and any non-null non-string, including 0,
            // passes.
            if (value == null || value is string s && string.IsNullOrWhiteSpace(s))
                return new ValidationResult(ErrorMessage ?? $"{validationContext.DisplayName} jest wymagane.",
                    validationContext.MemberName == null ? null : new[] { validationContext.MemberName });

            return ValidationResult.Success;
        }
    }
}
