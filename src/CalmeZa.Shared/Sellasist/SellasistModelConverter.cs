/*
 * Turns four kinds of Sellasist documents (invoices, receipts, orders and new-style sales
 * documents) into one ErpOrder shape through overloads of the ConvertToErpOrder extension method.
 * Each overload fills buyer, receiver, delivery and product data, and folds shipping and optional
 * payment-commission lines into the delivery. Each then runs the Hungarian tax-number step and the
 * optional SKU cut. The invoice, receipt and new-document overloads compute the order total from
 * the lines they keep; the SellasistOrder overload copies it from the order and also builds a tag
 * dictionary that fills a note template. The class keeps static state that all calls share: a
 * country lookup, and an order-source name map that InitOrderSources must fill before any
 * SellasistOrder is converted. The invoice, receipt and new-document overloads change the input's
 * line objects or list in place, so converting the same instance twice does not give the same
 * result.
 */
using CalmeZa.Shared;
using CalmeZa.Shared.Utilities;
using CalmeZa.Shared.Sellasist.Models;
using CalmeZa.Shared.Common;
using CalmeZa.Shared.UserInfo;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Nager.Country;
using System.Text.RegularExpressions;


namespace CalmeZa.Shared.Sellasist
{
    /// <summary>
    /// Stateless apart from its two static fields; every public method is an extension method or
    /// the initializer for the source map.
    /// </summary>
    public static class SellasistModelConverter
    {
        /// <summary>
        /// One provider instance is reused by the invoice and new-document converters to turn a
        /// country code into a country record.
        /// </summary>
        private static Nager.Country.CountryProvider countryProvider = new Nager.Country.CountryProvider();
        /// <summary>
        /// Null until InitOrderSources runs; OrderSourceWithName reads it without a null check, so
        /// the SellasistOrder converter depends on that call having been made first.
        /// </summary>
        private static Dictionary<string, string> _orderSources;

        /// <summary>
        /// Builds keys as "{Id}_{Type}" with case-insensitive comparison, so "5_API" and "5_api"
        /// are the same key; two sources that give the same key make ToDictionary throw. Each call
        /// replaces the whole map.
        /// </summary>
        public static void InitOrderSources(List<SellasistOrderSource> sources)
        {
            _orderSources = sources.ToDictionary(x => $"{x.Id}_{x.Type}", x => x.Name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Zwraca pełną nazwę źródła zamówienia. Działa tak samo jak widok _app_sellasist_all_order_sources
        /// </summary>
        /// <param name="sourceId"></param>
        /// <param name="sourceType"></param>
        /// <returns></returns>
        private static string OrderSourceWithName(int? sourceId, string sourceType)
        {
            // The key is built the same way as in InitOrderSources, e.g. source id 12 with type
            // "shop" looks up "12_shop"; a null id gives "_shop". When no name is found, the key
            // string itself is returned, so the caller always gets a non-null value.
            if (_orderSources.TryGetValue($"{sourceId}_{sourceType}", out var name))
                return name;
            else
                return $"{sourceId}_{sourceType}";
        }

        /// <summary>
        /// Sellasist sends "-" or "---" as a placeholder for an empty field. Both become "", null
        /// becomes "", and any other value, including whitespace, is returned unchanged.
        /// </summary>
        private static string CleanDashValue(string? value)
        {
            return value switch
            {
                "-" or "---" => "",
                _ => value ?? ""
            };
        }

        /// <summary>
        /// For fields that are not strings: the value's ToString result is dash-cleaned, and a null
        /// value gives "".
        /// </summary>
        private static string AsText(object? value)
        {
            return CleanDashValue(value?.ToString()) ?? "";
        }

        /// <summary>
        /// Each of the two invoice records is normalized with its own InvoiceCountryCodeIso2, and
        /// the billing address with its CountryCode. The normalized value is written back to Nip.
        /// Null records are skipped, and the delivery address is not touched.
        /// </summary>
        private static void NormalizeHungarianTaxIds(ErpOrder order)
        {
            foreach (var invoice in new[] { order.Invoice, order.ReceiverData })
            {
                if (invoice != null)
                    invoice.Nip = HungarianTaxNumber.NormalizeForCountry(invoice.Nip, invoice.InvoiceCountryCodeIso2);
            }

            if (order.BillingAddress != null)
                order.BillingAddress.Nip = HungarianTaxNumber.NormalizeForCountry(order.BillingAddress.Nip, order.BillingAddress.CountryCode);
        }

        /// <summary>
        /// Converts an invoice: the header and both parties are copied, unit prices are derived and
        /// possibly divided by the exchange rate, then shipping and commission lines move into
        /// Delivery, and the rest become products. The input's lines are changed and removed in
        /// place.
        /// </summary>
        public static ErpOrder ConvertToErpOrder(this SellasistInvoice invoice, UserSettings _userSettings)
        {
            // With no lines there is nothing to convert, and the caller gets null rather than an
            // empty order.
            if (invoice.Lines == null) return null;
            // The buyer's country is looked up once and its Alpha2 code is used for both the buyer
            // and the receiver, so a receiver in another country still gets the buyer's code.
            var language = countryProvider.GetCountry(invoice.Buyer.Country);

            // Company prefers Name and falls back to Name2, while full name prefers Name2 and
            // falls back to Name. So Name "A", Name2 "B" gives company "A" and full name "B"; with
            // Name2 blank both are "A". A missing SeriesId becomes -1.
            var order = new ErpOrder
            {
                Currency = invoice.Currency?.ToUpper() ?? "",
                OrderId = invoice.OrderId,
                PaymentMethod = invoice.PaymentMethod,
                Email = invoice.Buyer.Email,

                Invoice = new InvoiceData()
                {
                    Id = invoice.Id,
                    InvoiceAddress = invoice.Buyer.Address,
                    InvoiceCity = invoice.Buyer.City,
                    InvoiceCompany = string.IsNullOrWhiteSpace(invoice.Buyer.Name) ? invoice.Buyer.Name2 : invoice.Buyer.Name,
                    InvoiceCountryCodeIso2 = language.Alpha2Code.ToString(),
                    InvoiceFullname = string.IsNullOrWhiteSpace(invoice.Buyer.Name2) ? invoice.Buyer.Name : invoice.Buyer.Name2,
                    Nip = invoice.Buyer.Nip,
                    InvoicePostcode = invoice.Buyer.Postcode,
                    AdditionalInfo = invoice.AddInformations,
                    SaleDate = invoice.SaleDate,
                    SeriesId = invoice.SeriesId ?? -1,
                    FullNumber = invoice.Number,
                    CorrectiveNumber = invoice.CorrectNumber
                },
                ReceiverData = new InvoiceData()
                {
                    Id = invoice.Id,
                    InvoiceAddress = invoice.Receiver.Address,
                    InvoiceCity = invoice.Receiver.City,
                    InvoiceCompany = string.IsNullOrWhiteSpace(invoice.Receiver.Name) ? invoice.Receiver.Name2 : invoice.Receiver.Name,
                    InvoiceCountryCodeIso2 = language.Alpha2Code.ToString(),
                    InvoiceFullname = string.IsNullOrWhiteSpace(invoice.Receiver.Name2) ? invoice.Receiver.Name : invoice.Receiver.Name2,
                    Nip = invoice.Receiver.Nip,
                    InvoicePostcode = invoice.Receiver.Postcode,
                },

                PhoneNumber = invoice.Buyer.Phone,
                Products = new List<ProductData>(),
                Delivery = new DeliveryData()
            };

            // Sums the delivery unit price, the commission and every product's quantity times unit
            // price; it replaces any total from the source.
            decimal orderTotal = 0;

            foreach (var product in invoice.Lines)
            {
                // Lines that carry only totals get unit prices derived from them, e.g. gross 30.00
                // over quantity 3 gives 10.00. Quantity 0 is skipped so there is no division by
                // zero, and the unit price stays 0.
                if (product.PriceGrossUnit == 0 && product.Quantity != 0)
                {
                    product.PriceGrossUnit = product.PriceGross / product.Quantity;
                    product.PriceNetUnit = product.PriceNet / product.Quantity;
                }
            }

            // Stays empty for PLN documents; the branch below overwrites it for any other
            // currency.
            order.Invoice.ExchangeCurrency = "";

            // Currency is never null here because of the ?? "" above, so any value other than
            // exactly "PLN", including an empty one, takes this branch.
            if ((order.Currency ?? "PLN") != "PLN")
            {
                // The exchange date is set to the day before the current local time, whatever the
                // document's own dates are.
                order.Invoice.ExchangeDate = DateTime.Now.AddDays(-1);
                order.Invoice.ExchangeCurrency = "PLN";
                // A missing rate is stored as 0, which skips the division below and leaves prices
                // as they are.
                order.Invoice.ExchangeRate = invoice.Exchange ?? 0;

                if (order.Invoice.ExchangeRate > 0)
                {
                    foreach (var product in invoice.Lines)
                    {
                        // Unit prices are divided by the rate, e.g. a unit gross price of 43.00
                        // with rate 4.30 becomes 10.00. This runs after the unit prices are
                        // derived, so derived prices are divided too.
                        product.PriceGrossUnit = product.PriceGrossUnit / order.Invoice.ExchangeRate;
                        product.PriceNetUnit = product.PriceNetUnit / order.Invoice.ExchangeRate;
                    }
                }
            }

            // A line named exactly "Koszty wysyłki" is renamed with the delivery prefix so that
            // the prefix search below picks it up as the delivery line. Only the first such line
            // is renamed.
            SellasistDocumentLine? deliveryLine = invoice.Lines.FirstOrDefault(x => x.Name == "Koszty wysyłki");
            if (deliveryLine != null)
            {
                deliveryLine.Name = _userSettings.DeliveryPrefix + "Odbiór osobisty";
            }

            // Only the first line starting with DeliveryPrefix becomes the delivery. An empty
            // prefix matches any name, so the first line would be taken.
            SellasistDocumentLine? deliveryLine2 = invoice.Lines.FirstOrDefault(x => x.Name.StartsWith(_userSettings.DeliveryPrefix));
            if (deliveryLine2 != null)
            {
                // The line is removed before the product loop so it is not counted twice.
                invoice.Lines.Remove(deliveryLine2);
                order.Delivery.IsSet = true;
                // Every occurrence of the prefix is removed and the rest is trimmed, e.g. prefix
                // "D:" on "D: Courier" gives "Courier".
                order.Delivery.DeliveryMethod = deliveryLine2.Name.Replace(_userSettings.DeliveryPrefix, "").Trim();
                order.Delivery.DeliveryPrice = deliveryLine2.PriceGrossUnit;
                order.Delivery.Quantity = deliveryLine2.Quantity;
                order.Delivery.TaxRate = deliveryLine2.Vat;
                // Only one unit price is added to the total, whatever the delivery quantity is.
                orderTotal += deliveryLine2.PriceGrossUnit;
            }

            //Gdy w ustawieniach jest ustawiona opcja AddPaymentCommissionToShipping, to trzeba prowizję płatności wliczyć do kosztu wysyłki
            if (_userSettings.AddPaymentCommissionToShipping)
            {
                // The first line starting with this text is removed from the products. Its unit
                // price is added to both the delivery price and the total, so the total stays the
                // same while the product list gets shorter.
                SellasistDocumentLine? paymentCommissionLine = invoice.Lines.FirstOrDefault(x => x.Name.StartsWith("Prowizja płatności:"));
                if (paymentCommissionLine != null)
                {
                    invoice.Lines.Remove(paymentCommissionLine);
                    order.Delivery.DeliveryPrice += paymentCommissionLine.PriceGrossUnit;
                    orderTotal += paymentCommissionLine.PriceGrossUnit;
                }
            }

            // The lines left after the delivery and commission lines are removed become products
            // at their unit gross price.
            foreach (var product in invoice.Lines)
            {
                var productData = new ProductData()
                {
                    Ean = product.Ean ?? "",
                    Name = product.Name,
                    GrossPrice = product.PriceGrossUnit,
                    Quantity = product.Quantity,
                    Sku = product.Symbol ?? "",
                    TaxRate = product.Vat
                };

                order.Products.Add(productData);
                // Each line adds quantity times unit price, e.g. 2 × 15.50 adds 31.00.
                orderTotal += product.Quantity * product.PriceGrossUnit;
            }

            order.OrderTotal = orderTotal;
            // Runs after all party data and country codes are set, because normalization reads
            // those codes.
            NormalizeHungarianTaxIds(order);

            // Compared against SeriesId after the -1 default, so -1 in the setting list also
            // matches documents with no series.
            if (_userSettings.DontUpdateCustomerBySeriesIds.Contains(order.Invoice.SeriesId))
            {
                order.DontUpdateCustomerFromMapping = true;
            }

            if (!string.IsNullOrEmpty(_userSettings.SplitSkuAtString))
            {
                foreach (var product in order.Products)
                {
                    // Each SKU is cut at the first occurrence of the separator, e.g. "ABC-01|x"
                    // with "|" gives "ABC-01". A SKU without the separator is kept whole; SKUs are
                    // never null here because of the ?? "" above.
                    product.Sku = product.Sku.Split(_userSettings.SplitSkuAtString)[0];
                }
            }

            return order;
        }

        /// <summary>
        /// Konwertuje paragon z Selasist na fakturę używaną w CalmeZa
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="_userSettings"></param>
        /// <returns></returns>
        public static ErpOrder ConvertToErpOrder(this SellasistReceipt receipt, UserSettings _userSettings)
        {
            // With no lines the receipt gives null. Receipts are always treated as PLN, so there
            // is no exchange step, and the receiver and address data are left unset.
            if (receipt.Lines == null) return null;
            var order = new ErpOrder
            {
                OrderId = receipt.OrderId,
                Currency = "PLN",
                Email = receipt.Buyer.Email,
                PaymentMethod = receipt.PaymentMethod,
                Delivery = new DeliveryData()
                {
                },
                Invoice = new InvoiceData()
                {
                    FullNumber = receipt.Number,
                    Id = receipt.Id,
                    SeriesId = receipt.SeriesId ?? -1,
                    Nip = receipt.Buyer.Nip,
                    CorrectiveNumber = receipt.CorrectNumber
                },
                Products = new List<ProductData>()
            };

            SellasistDocumentLine? deliveryLine = receipt?.Lines?.FirstOrDefault(x => x.Name == "Koszty wysyłki");
            if (deliveryLine != null)
            {
                // Same renaming as for invoices, so a plain shipping line is then found by the
                // prefix search.
                deliveryLine.Name = _userSettings.DeliveryPrefix + "Odbiór osobisty";
            }
            decimal orderTotal = 0;
            // The first line starting with the delivery prefix becomes the delivery and is removed
            // from the receipt's own list.
            SellasistDocumentLine? deliveryLine2 = receipt?.Lines?.FirstOrDefault(x => x.Name.StartsWith(_userSettings.DeliveryPrefix));
            if (deliveryLine2 != null)
            {
                receipt.Lines.Remove(deliveryLine2);
                order.Delivery.IsSet = true;
                // Unlike the invoice path, the method name is not trimmed after the prefix is
                // removed.
                order.Delivery.DeliveryMethod = deliveryLine2.Name.Replace(_userSettings.DeliveryPrefix, "");
                // The receipt path reads PriceGross instead of a unit price, both here and in the
                // total.
                order.Delivery.DeliveryPrice = deliveryLine2.PriceGross;
                order.Delivery.Quantity = deliveryLine2.Quantity;
                order.Delivery.TaxRate = deliveryLine2.Vat;
                orderTotal += deliveryLine2.PriceGross;
            }

            //Gdy w ustawieniach jest ustawiona opcja AddPaymentCommissionToShipping, to trzeba prowizję płatności wliczyć do kosztu wysyłki
            if (_userSettings.AddPaymentCommissionToShipping)
            {
                // The commission line is folded into the delivery the same way as for invoices,
                // but using PriceGross.
                SellasistDocumentLine? paymentCommissionLine = receipt.Lines.FirstOrDefault(x => x.Name.StartsWith("Prowizja płatności:"));
                if (paymentCommissionLine != null)
                {
                    receipt.Lines.Remove(paymentCommissionLine);
                    order.Delivery.DeliveryPrice += paymentCommissionLine.PriceGross;
                    orderTotal += paymentCommissionLine.PriceGross;
                }
            }

            foreach (var receiptProduct in receipt?.Lines)
            {
                ProductData productData = new ProductData
                {
                    Ean = receiptProduct.Ean,
                    Name = receiptProduct.Name,
                    GrossPrice = receiptProduct.PriceGross,
                    Quantity = receiptProduct.Quantity,
                    Sku = receiptProduct.Symbol ?? "",
                    TaxRate = receiptProduct.Vat
                };

                order.Products.Add(productData);
                // Adds PriceGross times quantity, e.g. 12.00 × 2 adds 24.00.
                orderTotal += receiptProduct.PriceGross * receiptProduct.Quantity;
            }
            order.OrderTotal = orderTotal;
            // The receipt has no receiver data and no country code, so normalization gets a null
            // or unset country for the invoice record.
            NormalizeHungarianTaxIds(order);

            // The same series rule as for invoices, with -1 standing for a missing series.
            if (_userSettings.DontUpdateCustomerBySeriesIds.Contains(order.Invoice.SeriesId))
            {
                order.DontUpdateCustomerFromMapping = true;
            }

            if (!string.IsNullOrEmpty(_userSettings.SplitSkuAtString))
            {
                foreach (var product in order.Products)
                {
                    // Same SKU cut as in the invoice path.
                    product.Sku = product.Sku.Split(_userSettings.SplitSkuAtString)[0];
                }
            }

            return order;
        }


        public static ErpOrder ConvertToErpOrder(this SellasistOrder order, UserSettings _userSettings)
        {
            // With no cart lines the order gives null. Unlike the document converters, this path
            // does not change the input's line list.
            if (order.Carts == null) return null;

            // "API" is lower-cased before it is used in OrderSourceWithId and in the name lookup,
            // so the stored source id string reads "{id}_api".
            if (order.ExternalData.ExternalType == "API")
                order.ExternalData.ExternalType = "api";


            // Sellasist czasem zwraca "-" zamiast pustej wartości lub null
            string billCountryCode = CleanDashValue(order.BillAddress.Country?.Code);
            // Dash-cleaned once here because each code is read several times below, and blank
            // codes later fall back to "PL".
            string shipmentCountryCode = CleanDashValue(order.ShipmentAddress.Country?.Code);
            // Kept separate so that it can be appended to the receiver street only when present,
            // and stored on its own in DeliveryAddress.
            string shipmentHouseNumber = CleanDashValue(order.ShipmentAddress.HomeNumber);

            // Invoice data comes from the billing address, receiver data from the shipment
            // address, and every text field is dash-cleaned. Blank country codes become "PL". A
            // missing shipment name gives the delivery method "Odbiór Osobisty". OrderTotal is
            // taken straight from order.Total and not summed from the lines.
            var erporder = new ErpOrder
            {
                OrderId = order.Id,
                Email = order.Email,
                Login = order.ExternalData?.ExternalLogin ?? "",
                StatusId = order.Status.Id,
                Currency = order.Payment.Currency?.ToUpper() ?? "",
                PaymentMethod = order.Payment.Name ?? "",
                OrderSourceWithId = $"{order.ExternalData.ExternalAccountId}_{order.ExternalData.ExternalType}",
                OrderSourceWithName = OrderSourceWithName(order.ExternalData.ExternalAccountId, order.ExternalData.ExternalType),
                OrderSourceNumber = order.ExternalData.ExternalOrderId,

                Invoice = new InvoiceData()
                {
                    InvoiceAddress = (CleanDashValue(order.BillAddress.Street) + " " + CleanDashValue(order.BillAddress.HomeNumber)).Trim(),
                    InvoiceCity = CleanDashValue(order.BillAddress.City),
                    InvoiceCompany = CleanDashValue(order.BillAddress.CompanyName),
                    InvoiceCountryCodeIso2 = string.IsNullOrWhiteSpace(billCountryCode) ? "PL" : billCountryCode,
                    InvoiceFullname = (CleanDashValue(order.BillAddress.Name) + " " + CleanDashValue(order.BillAddress.Surname)).Trim(),
                    Nip = CleanDashValue(order.BillAddress.CompanyNip),
                    InvoicePostcode = CleanDashValue(order.BillAddress.Postcode),
                },
                ReceiverData = new InvoiceData()
                {
                    InvoiceAddress = CleanDashValue(order.ShipmentAddress.Street),
                    InvoiceCity = CleanDashValue(order.ShipmentAddress.City),
                    InvoiceCompany = CleanDashValue(order.ShipmentAddress.CompanyName),
                    InvoiceCountryCodeIso2 = string.IsNullOrWhiteSpace(shipmentCountryCode) ? "PL" : shipmentCountryCode,
                    InvoiceFullname = (CleanDashValue(order.ShipmentAddress.Name) + " " + CleanDashValue(order.ShipmentAddress.Surname)).Trim(),
                    InvoicePostcode = CleanDashValue(order.ShipmentAddress.Postcode),
                },

                PhoneNumber = CleanDashValue(order.BillAddress.Phone),
                Delivery = new DeliveryData()
                {
                    DeliveryMethod = order.Shipment.Name ?? "Odbiór Osobisty",
                    DeliveryPrice = order.Shipment.Total,
                },
                Products = new List<ProductData>(),
                OrderTotal = order.Total
            };
            // The house number is added only when it is present, so a street "Main St" with number
            // "5" becomes "Main St 5" and an empty number leaves no trailing space.
            if (!string.IsNullOrWhiteSpace(shipmentHouseNumber))
            {
                erporder.ReceiverData.InvoiceAddress = (erporder.ReceiverData.InvoiceAddress + " " + shipmentHouseNumber).Trim();
            }

            // uzupełnienie DeliveryAddress — dane wysyłkowe
            erporder.DeliveryAddress = new ErpAddress
            {
                FullName = (CleanDashValue(order.ShipmentAddress.Name) + " " + CleanDashValue(order.ShipmentAddress.Surname)).Trim(),
                Company = CleanDashValue(order.ShipmentAddress.CompanyName),
                Street = CleanDashValue(order.ShipmentAddress.Street),
                HouseNumber = shipmentHouseNumber,
                FlatNumber = AsText(order.ShipmentAddress.FlatNumber),
                AddressAddition = CleanDashValue(order.ShipmentAddress.Description),
                PostCode = CleanDashValue(order.ShipmentAddress.Postcode),
                City = CleanDashValue(order.ShipmentAddress.City),
                State = AsText(order.ShipmentAddress.State),
                CountryCode = string.IsNullOrWhiteSpace(shipmentCountryCode) ? "PL" : shipmentCountryCode,
                Phone = CleanDashValue(order.ShipmentAddress.Phone),
                Email = order.Email ?? ""
            };

            // uzupełnienie BillingAddress — dane rozliczenia
            erporder.BillingAddress = new ErpAddress
            {
                FullName = (CleanDashValue(order.BillAddress.Name) + " " + CleanDashValue(order.BillAddress.Surname)).Trim(),
                Company = CleanDashValue(order.BillAddress.CompanyName),
                Nip = CleanDashValue(order.BillAddress.CompanyNip),
                Street = CleanDashValue(order.BillAddress.Street),
                HouseNumber = CleanDashValue(order.BillAddress.HomeNumber),
                FlatNumber = CleanDashValue(order.BillAddress.FlatNumber),
                AddressAddition = CleanDashValue(order.BillAddress.Description),
                PostCode = CleanDashValue(order.BillAddress.Postcode),
                City = CleanDashValue(order.BillAddress.City),
                State = CleanDashValue(order.BillAddress.State),
                CountryCode = string.IsNullOrWhiteSpace(billCountryCode) ? "PL" : billCountryCode,
                Phone = CleanDashValue(order.BillAddress.Phone),
                Email = order.Email ?? ""
            };

            // PickupPoint.Code is used first, and Shipment.PickupCode only when the pickup point
            // or its code is null. A "-" code is cleaned only after that choice, so it gives ""
            // and not the shipment's code.
            erporder.PickupPointCode = CleanDashValue(order.PickupPoint?.Code ?? order.Shipment?.PickupCode);
            // Empty when there is no pickup point, because CleanDashValue turns null into "".
            erporder.PickupPointAddress = CleanDashValue(order.PickupPoint?.Address);

            // Cart lines map one to one to products at their listed price. A missing tax rate
            // defaults to 23, and LineId is kept so that products can be traced back to cart
            // lines.
            foreach (var product in order.Carts)
            {
                ProductData pData = new ProductData
                {
                    LineId = product.LineId,
                    Ean = product.Ean,
                    Name = product.Name,
                    GrossPrice = product.Price,
                    Quantity = product.Quantity,
                    Sku = product.Symbol ?? "",
                    TaxRate = product.TaxRate ?? 23
                };
                // The description is filled only when the setting is on. It comes either from the
                // external offer id or from the cart line's additional field whose id matches
                // PositionDescriptionFieldId, and is "" when that is missing.
                if (_userSettings.AddPositionDescription)
                {
                    if (_userSettings.ExternalOfferIdToPositionDescription)
                    {
                        pData.PositionDescription = product.ExternalOfferId ?? "";
                    }
                    else
                    {
                        pData.PositionDescription = product.AdditionalFields?.FirstOrDefault(x => x.FieldId == _userSettings.PositionDescriptionFieldId)?.FieldValue ?? "";
                    }
                }
                erporder.Products.Add(pData);
            }
            // When a Payments list exists, its payment data is joined with "|", e.g. "a" and "b"
            // give "a|b", and the external payment id is ignored. That id is used only when the
            // list is null.
            if (order.Payments != null)
            {
                string paymentDataConcated = string.Join("|", order.Payments.Select(x => x.PaymentData));
                erporder.Tags.Add("[id_platnosci]", paymentDataConcated);
                erporder.PaymentId = paymentDataConcated;
            }
            else if (order.ExternalData != null)
            {
                erporder.Tags.Add("[id_platnosci]", order.ExternalData.ExternalPaymentId);
                erporder.PaymentId = order.ExternalData.ExternalPaymentId;
            }
            // Tracking numbers are joined the same way, and the joined string also becomes
            // ShippingNumber.
            if (order.Shipments != null)
            {
                string shipmentTrackingNumberConcated = string.Join("|", order.Shipments.Select(x => x.TrackingNumber));
                erporder.Tags.Add("[numery_przesylek]", shipmentTrackingNumberConcated);
                erporder.ShippingNumber = shipmentTrackingNumberConcated;
            }
            if (order.ExternalData != null)
            {
                // Both order-number tags get the external order id; the Sellasist order id is in
                // the oms tag below.
                erporder.Tags.Add("[numer_zamowienia]", order.ExternalData.ExternalOrderId);
                erporder.Tags.Add("[numer_zamowienia_zewnetrzny]", order.ExternalData.ExternalOrderId);
                erporder.Tags.Add("[login_klienta]", order.ExternalData.ExternalLogin); 
            }
            if (order.Payment != null)
            {
                erporder.Tags.Add("[sposob_platnosci]", order.Payment.Name);
                // The COD flag is read only when payment data exists, so otherwise IsCod keeps its
                // default.
                erporder.IsCod = order.Payment.Cod;
            }
            // The short date uses the yyyy-MM-dd pattern, while the full-date tag copies the
            // source string unchanged.
            erporder.Tags.Add("[data_zlozenia]", order.Date.ToString("yyyy-MM-dd"));
            erporder.Tags.Add("[data_zlozenia_pelna]", order.DateString);
            erporder.Tags.Add("[koszt_dostawy]", erporder.Delivery.DeliveryPrice.ToString());
            erporder.Tags.Add("[suma_zamowienia]", order.Total.ToString());
            // The delivery price is subtracted from the source total, e.g. 120.00 with delivery
            // 15.00 gives 105.00.
            erporder.Tags.Add("[suma_zamowienia_bez_przesylki]", (order.Total - erporder.Delivery.DeliveryPrice).ToString());
            erporder.Tags.Add("[komentarz_klienta]", order.Comment);
            erporder.Tags.Add("[numer_zamowienia_oms]", order.Id.ToString());
            erporder.Tags.Add("[zrodlo_zamowienia]", erporder.OrderSourceWithName);
            erporder.Tags.Add("[email_klienta]", order.Email);
            erporder.Tags.Add("[nazwisko_klienta]", order.BillAddress.Surname);
            erporder.Tags.Add("[imie_klienta]", order.BillAddress.Name);
            // Parts are joined with single spaces without dash cleaning, so missing parts leave
            // extra spaces and a "-" placeholder shows up as it is.
            erporder.Tags.Add("[adres_dostawy]", $"{order.ShipmentAddress?.Name} {order.ShipmentAddress?.Surname} {order.ShipmentAddress?.CompanyName} {order.ShipmentAddress?.Street} {order.ShipmentAddress?.HomeNumber} {order.ShipmentAddress?.Postcode} {order.ShipmentAddress?.City}");
            // Falls back from the shipment name to the external shipment name, then to "Odbiór
            // Osobisty".
            erporder.Tags.Add("[sposob_wysylki]", order.Shipment.Name ?? order.ExternalData?.ExternalShipmentName ?? "Odbiór Osobisty");
            erporder.Tags.Add("[sposob_wysylki_zrodlo]", order.ExternalData?.ExternalShipmentName ?? "Transport");
            erporder.Tags.Add("[punkt_odbioru]", erporder.PickupPointCode ?? "");
            erporder.Tags.Add("[adres_punktu_odbioru]", erporder.PickupPointAddress ?? "");

            if (order.AdditionalFields != null)
            {
                foreach (var fieldData in order.AdditionalFields)
                {
                    // Set through the indexer, so each field id gets its own tag and a repeated id
                    // overwrites the earlier value instead of failing.
                    erporder.Tags[$"[pole_dodatkowe_{fieldData.FieldId}]"] = fieldData.FieldValue.Trim();
                    if (_userSettings.AdditionalFieldForNumberExtension == fieldData.FieldId)
                    {
                        // The value is trimmed, passed through Truncate(3) and trimmed again, so a
                        // value that is blank after trimming gives an empty extension.
                        erporder.DocumentNumberExtension = fieldData.FieldValue.Trim().Truncate(3).Trim();
                    }
                    if (_userSettings.AdditionalFieldForDocumentSigner == fieldData.FieldId)
                    {
                        erporder.DocumentSigner = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.OMSAdditionalFieldIdForCustomField == fieldData.FieldId)
                    {
                        erporder.AdditionalFieldCustomField = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.OMSAdditionalFieldIdForCustomField2 == fieldData.FieldId)
                    {
                        erporder.AdditionalFieldCustomField2 = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.OMSAdditionalFieldIdForCustomField3 == fieldData.FieldId)
                    {
                        erporder.AdditionalFieldCustomField3 = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.OMSAdditionalFieldIdForCustomField4 == fieldData.FieldId)
                    {
                        erporder.AdditionalFieldCustomField4 = fieldData.FieldValue.Trim();
                    }
                    // This check and the one for AdditionalFieldForMappingCustomer both write
                    // CustomerIdFromOMSExtraField, so whichever matching field comes later in the
                    // list wins.
                    if (_userSettings.CustomerOMSCustomFieldId == fieldData.FieldId)
                    {
                        erporder.CustomerIdFromOMSExtraField = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.AdditionalFieldForMappingCustomer == fieldData.FieldId)
                    {
                        erporder.CustomerIdFromOMSExtraField = fieldData.FieldValue.Trim();
                    }
                    // The > 0 guard keeps an unset setting (0) from matching a field whose id is
                    // 0; the same applies to the next check.
                    if (_userSettings.OmsZkIdAdditionalFieldId > 0 && _userSettings.OmsZkIdAdditionalFieldId == fieldData.FieldId)
                    {
                        erporder.OmsZkIdFromExtraField = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.NexoPaymentIdAdditionalFieldId > 0 && _userSettings.NexoPaymentIdAdditionalFieldId == fieldData.FieldId)
                    {
                        erporder.PaymentIdFromExtraField = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.InvoiceTypeFieldId == fieldData.FieldId)
                    {
                        erporder.InvoiceTypeFromExtraField = fieldData.FieldValue.Trim();
                    }
                    if (_userSettings.SalesDateFieldId == fieldData.FieldId)
                    {
                        string rawDate = fieldData.FieldValue.Trim();
                        // Only the exact date-only form and the date-with-time form are accepted,
                        // parsed with the current culture. A value matching neither leaves
                        // SalesDateExtraField as it was.
                        if (DateTime.TryParseExact(rawDate, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var parsedDateOnly))
                        {
                            erporder.SalesDateExtraField = parsedDateOnly;
                        }
                        else if (DateTime.TryParseExact(rawDate, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out var parsedDateTime))
                        {
                            erporder.SalesDateExtraField = parsedDateTime;
                        }
                    }
                    // Matches need both the field id and the exact, case-sensitive trimmed value.
                    // Every matching map entry overwrites the category, so the last match wins.
                    foreach (var fieldToCategory in _userSettings.AdditionalFieldToCategoryMap)
                    {
                        if (fieldToCategory.FieldId == fieldData.FieldId && fieldToCategory.FieldValue == fieldData.FieldValue.Trim())
                        {
                            erporder.DocumentCategory = fieldToCategory.CategoryId;
                        }
                    }
                    // Same matching as the category map: the last matching cash-register entry
                    // wins.
                    foreach (var fieldToCash in _userSettings.AdditionalFieldToCashRegisterMap)
                    {
                        if (fieldToCash.FieldId == fieldData.FieldId && fieldToCash.FieldValue == fieldData.FieldValue.Trim())
                        {
                            erporder.CashRegistry = fieldToCash.CashRegisterId;
                        }
                    }
                    // The setting maps a field id to the one value that blocks customer updates;
                    // other values of that field leave the flag as it is.
                    if (_userSettings.DontUpdateCustomerByAdditionalField.TryGetValue(fieldData.FieldId, out var expectedValue))
                    {
                        if (fieldData.FieldValue.Trim() == expectedValue)
                        {
                            erporder.DontUpdateCustomerFromMapping = true;
                        }
                    }
                }
            }

            // The template is filled in steps whose order matters. First every tag key is replaced
            // by its value; a null value removes the key, as string.Replace does with null. Known
            // order tags left unfilled are then removed.
            if (!string.IsNullOrEmpty(_userSettings.NoteTemplate))
            {
                erporder.Comments = _userSettings.NoteTemplate;
                foreach (var tag in erporder.Tags)
                {
                    if (erporder.Comments.Contains(tag.Key))
                    {
                        erporder.Comments = erporder.Comments.Replace(tag.Key, tag.Value);
                    }
                }
                foreach (string tag in Templates.OrderTags)
                {
                    if (erporder.Comments.Contains(tag))
                    {
                        erporder.Comments = erporder.Comments.Replace(tag, "");
                    }
                }
                // Then every remaining bracketed token is dropped. The pattern is non-greedy, so
                // "[a] x [b]" leaves " x ". Brackets that came in with customer data are dropped
                // as well, because they were inserted before this step.
                erporder.Comments = Regex.Replace(erporder.Comments, @"\[.*?\]", "");
                // Turns the literal two characters backslash and n from the template into Windows
                // line breaks.
                erporder.Comments = erporder.Comments.Replace("\\n", "\r\n");
                // Runs last so that it applies to the fully assembled note, including inserted
                // customer data.
                erporder.Comments = erporder.Comments?.TransliterateToWindows1250();
            }

            // Here the billing address exists, so all three tax numbers are normalized, each with
            // its own country code.
            NormalizeHungarianTaxIds(erporder);

            if (!string.IsNullOrEmpty(_userSettings.SplitSkuAtString))
            {
                foreach (var product in erporder.Products)
                {
                    // Same SKU cut as in the other converters, applied to the cart-line products.
                    product.Sku = product.Sku.Split(_userSettings.SplitSkuAtString)[0];
                }
            }

            return erporder;
        }


        /// <summary>
        /// Konwertuje dokument sprzedaży z Sellasist na fakturę używaną w CalmeZa
        /// </summary>
        /// <param name="newDocument"></param>
        /// <param name="_userSettings"></param>
        /// <returns></returns>
        public static ErpOrder? ConvertToErpOrder(this SellasistNewDocument newDocument, UserSettings _userSettings)
        {
            // With no product lines the document gives null, before any country lookup happens.
            if (newDocument.Products == null) return null;
            // The country comes from the buyer address before any admission swap, so an admission
            // keeps the original buyer's country while using the supplier's address fields.
            var countryCode = newDocument.BuyerAddress?.Country?.Code ?? "PL";
            var country = countryProvider.GetCountry(countryCode);

            // For admission documents the supplier address takes the buyer's place, so every
            // invoice field below reads the supplier's data.
            if (newDocument.Subtype == "admission")
            {
                newDocument.BuyerAddress = newDocument.SupplierAddress;
            }

            // OrderId parses the order reference after dash cleaning and is 0 when it is not a
            // whole number. Company prefers the company name and falls back to name plus surname,
            // while full name does the reverse. On the receiver side both fields use the
            // company-first choice. Both FullNumber and CorrectiveNumber get the document number.
            // The receiver country is "PL" only when Country is missing; a present code is just
            // dash-cleaned.
            var order = new ErpOrder
            {
                OrderId = long.TryParse(CleanDashValue(newDocument.Order), out var parsedOrderId) ? parsedOrderId : 0,
                Currency = CleanDashValue(newDocument.Currency)?.ToUpper() ?? "",
                PaymentMethod = CleanDashValue(newDocument.PaymentName),
                Email = CleanDashValue(newDocument.Email),

                Invoice = new InvoiceData()
                {
                    Id = newDocument.Id,
                    InvoiceAddress = newDocument.BuyerAddress != null ? (CleanDashValue(newDocument.BuyerAddress.Street) + " " + CleanDashValue(newDocument.BuyerAddress.HomeNumber)).Trim() : "",
                    InvoiceCity = newDocument.BuyerAddress != null ? CleanDashValue(newDocument.BuyerAddress.City) : "",
                    InvoiceCompany = newDocument.BuyerAddress != null ? string.IsNullOrWhiteSpace(CleanDashValue(newDocument.BuyerAddress.CompanyName)) ? (CleanDashValue(newDocument.BuyerAddress.Name) + " " + CleanDashValue(newDocument.BuyerAddress.Surname)).Trim() : CleanDashValue(newDocument.BuyerAddress.CompanyName) : "",
                    InvoiceCountryCodeIso2 = country?.Alpha2Code.ToString() ?? "PL",
                    InvoiceFullname = newDocument.BuyerAddress != null ? string.IsNullOrWhiteSpace((CleanDashValue(newDocument.BuyerAddress.Name) + " " + CleanDashValue(newDocument.BuyerAddress.Surname)).Trim()) ? CleanDashValue(newDocument.BuyerAddress.CompanyName) : (CleanDashValue(newDocument.BuyerAddress.Name) + " " + CleanDashValue(newDocument.BuyerAddress.Surname)).Trim() : "",
                    Nip = newDocument.BuyerAddress != null ? CleanDashValue(newDocument.BuyerAddress.CompanyNip) : "",
                    InvoicePostcode = newDocument.BuyerAddress != null ? CleanDashValue(newDocument.BuyerAddress.Postcode) : "",
                    AdditionalInfo = CleanDashValue(newDocument.Comments),
                    SaleDate = newDocument.SaleDate,
                    SeriesId = newDocument.Series?.Id ?? -1,
                    FullNumber = CleanDashValue(newDocument.Number),
                    CorrectiveNumber = CleanDashValue(newDocument.Number)
                },
                ReceiverData = new InvoiceData()
                {
                    Id = newDocument.Id,
                    InvoiceAddress = newDocument.ReceiverAddress != null ? (CleanDashValue(newDocument.ReceiverAddress.Street) + " " + CleanDashValue(newDocument.ReceiverAddress.HomeNumber)).Trim() : "",
                    InvoiceCity = newDocument.ReceiverAddress != null ? CleanDashValue(newDocument.ReceiverAddress.City) : "",
                    InvoiceCompany = newDocument.ReceiverAddress != null ? string.IsNullOrWhiteSpace(CleanDashValue(newDocument.ReceiverAddress.CompanyName)) ? (CleanDashValue(newDocument.ReceiverAddress.Name) + " " + CleanDashValue(newDocument.ReceiverAddress.Surname)).Trim() : CleanDashValue(newDocument.ReceiverAddress.CompanyName) : "",
                    InvoiceCountryCodeIso2 = newDocument.ReceiverAddress?.Country != null ? CleanDashValue(newDocument.ReceiverAddress.Country.Code) ?? "PL" : "PL",
                    InvoiceFullname = newDocument.ReceiverAddress != null ? string.IsNullOrWhiteSpace(CleanDashValue(newDocument.ReceiverAddress.CompanyName)) ? (CleanDashValue(newDocument.ReceiverAddress.Name) + " " + CleanDashValue(newDocument.ReceiverAddress.Surname)).Trim() : CleanDashValue(newDocument.ReceiverAddress.CompanyName) : "",
                    Nip = newDocument.ReceiverAddress != null ? CleanDashValue(newDocument.ReceiverAddress.CompanyNip) : "",
                    InvoicePostcode = newDocument.ReceiverAddress != null ? CleanDashValue(newDocument.ReceiverAddress.Postcode) : "",
                },

                PhoneNumber = newDocument.BuyerAddress != null ? CleanDashValue(newDocument.BuyerAddress.Phone) : "",
                Products = new List<ProductData>(),
                Delivery = new DeliveryData()
            };

            // The series id is shifted by 1000, so a missing series (-1) becomes 999. The series
            // check near the end and the original series of a correction use the same shifted
            // values.
            order.Invoice.SeriesId += 1000;
            decimal orderTotal = 0;
            if (newDocument.Subtype == "correction")
            {
                // A correction has to point at an invoice or receipt among its child documents;
                // without one the conversion fails with an exception instead of giving a partial
                // order.
                var correctedDocument = newDocument?.ChildDocuments?.FirstOrDefault(x => x.Subtype == "invoice" || x.Subtype == "receipt");
                if (correctedDocument == null)
                {
                    throw new Exception("Korekta w Sellasist nie jest powiązana z fakturą");
                }
                // The original series is set only when exactly one such child exists and its
                // SeriesId parses to a positive number, and it is shifted by 1000 like the
                // document's own series.
                if (newDocument.ChildDocuments.Count(x => x.Subtype == "invoice" || x.Subtype == "receipt") == 1)
                {
                    if (long.TryParse(correctedDocument.SeriesId, out var originalSeriesId) && originalSeriesId > 0)
                    {
                        order.Invoice.OriginalSeriesId = originalSeriesId + 1000;
                    }
                }
                // The number comes from the first child of any subtype, which may not be the
                // invoice or receipt found above.
                order.Invoice.FullNumber = newDocument.ChildDocuments.First().Number;

                // When the policy selects the shifted original series from DontRemoveZkForSeries,
                // the number comes from the invoice or receipt that was found instead.
                if (order.Invoice.OriginalSeriesId.HasValue && PreorderReservationPolicy.IsSelectedSeries(_userSettings.DontRemoveZkForSeries, order.Invoice.OriginalSeriesId.Value))
                {
                    order.Invoice.FullNumber = correctedDocument.Number;
                }
            }

            // Unit prices are derived on the document's own product objects before they are
            // copied, e.g. gross 50.00 over quantity 5 gives 10.00; quantity 0 is skipped.
            foreach (var product in newDocument.Products)
            {
                if (product.PriceGrossUnit == 0 && product.Quantity != 0)
                {
                    product.PriceGrossUnit = product.PriceGross / product.Quantity;
                    product.PriceNetUnit = product.PriceNet / product.Quantity;
                }
            }

            order.Invoice.ExchangeCurrency = "";

            if ((order.Currency ?? "PLN") != "PLN")
            {
                order.Invoice.ExchangeDate = DateTime.Now.AddDays(-1);
                order.Invoice.ExchangeCurrency = "PLN";
                // The rate string is dash-cleaned, commas become dots, and the result is parsed
                // with the invariant culture, so "4,30" gives 4.30. When parsing fails, the rate
                // stays unset and the prices are not divided.
                if(decimal.TryParse(CleanDashValue(newDocument.ExchangeRate).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsedExchangeRate))
                {
                    order.Invoice.ExchangeRate = parsedExchangeRate;
                    if (order.Invoice.ExchangeRate > 0)
                    {
                        foreach (var product in newDocument.Products)
                        {
                            product.PriceGrossUnit = product.PriceGrossUnit / order.Invoice.ExchangeRate;
                            product.PriceNetUnit = product.PriceNetUnit / order.Invoice.ExchangeRate;
                        }
                    }
                }                
            }

            // Products are copied into document lines so that the same delivery and commission
            // handling can remove entries from this local list and leave newDocument.Products
            // whole. Names, symbols and EANs are dash-cleaned, and ids become strings.
            List<SellasistDocumentLine> lines = newDocument.Products
                .Select(p => new SellasistDocumentLine
                {
                    Id = p.Id,
                    Name = CleanDashValue(p.Name),
                    PriceNet = p.PriceNet,
                    PriceGross = p.PriceGross,
                    PriceBuyGross = p.PriceBuy,
                    PriceNetUnit = p.PriceNetUnit,
                    PriceGrossUnit = p.PriceGrossUnit,
                    ProductId = p.ProductId.ToString(),
                    CartId = p.CartId.ToString(),
                    Quantity = p.Quantity,
                    Symbol = CleanDashValue(p.Symbol),
                    Ean = CleanDashValue(p.Ean),
                    Vat = p.Vat,
                    Discount = p.Discount
                })
                .ToList();

            SellasistDocumentLine? deliveryLine = lines.FirstOrDefault(x => x.Name == "Koszty wysyłki");
            if (deliveryLine != null)
            {
                // The same renaming as in the other converters, so a plain shipping line is picked
                // up by the prefix search below.
                deliveryLine.Name = _userSettings.DeliveryPrefix + "Odbiór osobisty";
            }
            // The search uses the trimmed prefix while the Replace below removes the untrimmed
            // one. With prefix "D: ", the name "D: Courier" matches and gives "Courier".
            SellasistDocumentLine? deliveryLine2 = lines.FirstOrDefault(x => x.Name.StartsWith(_userSettings.DeliveryPrefix.Trim()));
            if (deliveryLine2 != null)
            {
                lines.Remove(deliveryLine2);
                order.Delivery.IsSet = true;
                order.Delivery.DeliveryMethod = deliveryLine2.Name.Replace(_userSettings.DeliveryPrefix, "").Trim();
                order.Delivery.DeliveryPrice = deliveryLine2.PriceGrossUnit;
                order.Delivery.Quantity = deliveryLine2.Quantity;
                order.Delivery.TaxRate = deliveryLine2.Vat;
                // As in the invoice path, one unit price is added to the total whatever the
                // quantity.
                orderTotal += deliveryLine2.PriceGrossUnit;
            }
            if (_userSettings.AddPaymentCommissionToShipping)
            {
                // Unlike the other converters, the text is matched without the trailing colon.
                SellasistDocumentLine ? paymentCommissionLine = lines.FirstOrDefault(x => x.Name.StartsWith("Prowizja płatności"));
                if (paymentCommissionLine != null)
                {
                    lines.Remove(paymentCommissionLine);
                    order.Delivery.DeliveryPrice += paymentCommissionLine.PriceGrossUnit;
                    orderTotal += paymentCommissionLine.PriceGrossUnit;
                }
            }

            foreach (var product in lines)
            {
                // A line named "platnoscsku|ABC" gets the symbol "ABC" and keeps its name, so the
                // SKU comes from the name.
                if (product.Name.StartsWith("platnoscsku|"))
                {
                    product.Symbol = product.Name.Replace("platnoscsku|", "").Trim();
                }
                var productData = new ProductData()
                {
                    Ean = product.Ean ?? "",
                    Name = product.Name,
                    GrossPrice = product.PriceGrossUnit,
                    Quantity = product.Quantity,
                    Sku = product.Symbol ?? "",
                    TaxRate = product.Vat
                };
                // Stock admissions use the buy price as the product price, but the total below
                // still adds the unit gross price.
                if(newDocument.Type == "stock" && newDocument.Subtype == "admission")
                {
                    productData.GrossPrice = product.PriceBuyGross;
                }
                order.Products.Add(productData);
                // Each line adds quantity times unit price, e.g. 3 × 4.00 adds 12.00.
                orderTotal += product.Quantity * product.PriceGrossUnit;
            }

            order.OrderTotal = orderTotal;
            NormalizeHungarianTaxIds(order);
            // The series list is compared with the shifted id, so it has to hold values that
            // include the 1000 offset.
            if (_userSettings.DontUpdateCustomerBySeriesIds.Contains(order.Invoice.SeriesId))
            {
                order.DontUpdateCustomerFromMapping = true;
            }

            if (!string.IsNullOrEmpty(_userSettings.SplitSkuAtString))
            {
                foreach (var product in order.Products)
                {
                    // Same SKU cut as in the other converters, applied after the total is
                    // computed, so only the stored SKU changes.
                    product.Sku = product.Sku.Split(_userSettings.SplitSkuAtString)[0];
                }
            }

            return order;
        }

    }

}
