/*
 * Describes one address-related custom field: its scope, display label and optional example, a
 * getter/setter pair that reads and writes the configured field name on an
 * AddressCustomFieldsMapping, and a function that computes the field's value from an ErpAddress
 * and an ErpOrder.
 */
namespace CalmeZa.Shared.UserInfo;

public class AddressCustomFieldDescriptor
{
    public AddressCustomFieldDescriptor(
        AddressScopeEnum scope,
        string label,
        Func<AddressCustomFieldsMapping, string> getFieldName,
        Action<AddressCustomFieldsMapping, string> setFieldName,
        Func<ErpAddress, ErpOrder, string> getValue,
        string example = "")
    {
        Scope = scope;
        Label = label;
        GetFieldName = getFieldName;
        SetFieldName = setFieldName;
        GetValue = getValue;
        Example = example;
    }

    /// <summary>
    /// All properties are get-only and set only in the constructor, so a descriptor never changes
    /// after creation.
    /// </summary>
    public AddressScopeEnum Scope { get; }
    public string Label { get; }
    public string Example { get; }
    public Func<AddressCustomFieldsMapping, string> GetFieldName { get; }
    public Action<AddressCustomFieldsMapping, string> SetFieldName { get; }
    public Func<ErpAddress, ErpOrder, string> GetValue { get; }
}
