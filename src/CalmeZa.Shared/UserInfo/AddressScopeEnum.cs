/*
 * Tells delivery and billing addresses apart; Delivery is zero and thus the default.
 */
namespace CalmeZa.Shared.UserInfo
{
    public enum AddressScopeEnum { Delivery, Billing }
}
