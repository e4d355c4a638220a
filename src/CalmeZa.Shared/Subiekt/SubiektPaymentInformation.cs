/*
 * Plain data record that pairs an integer Id and a Nazwa string with a SubiektPaymentTypeEnum
 * value.
 */
using CalmeZa.Shared.Database;

namespace CalmeZa.Shared.Subiekt
{
    public class SubiektPaymentInformation
    {
        public int Id { get; set; }

        public string Nazwa { get; set; }

        public SubiektPaymentTypeEnum Typ { get; set; }
    }

}
