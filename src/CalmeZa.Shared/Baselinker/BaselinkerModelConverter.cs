/*
 * Maps Baselinker invoices, receipts and orders onto the common ErpOrder shape through three
 * ConvertToErpOrder extension overloads. Each overload copies header fields, separates the
 * delivery, builds ProductData lines and applies the per-user UserSettings. InitBlOrderSources
 * must fill the static source-name lookup before any BaselinkerOrder is converted, because
 * OrderSourceWithName reads it directly. The order overload also fills ErpOrder.Tags through
 * FillOrderTags and may replace the comments with a rendered note template. The invoice and
 * receipt overloads remove the detected delivery line from the input's own item list, so
 * converting changes the source object.
 */
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Common;
using CalmeZa.Shared.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalmeZa.Shared.Baselinker
{
    public static class BaselinkerModelConverter
    {
        /// <summary>
        /// Outer key is the source string and the inner map goes from numeric source id to display
        /// name; it is static, so every conversion in the process shares it.
        /// </summary>
        static Dictionary<string, Dictionary<int, string>> _blOrderSources = null;
        /// <summary>
        /// Stores the caller's dictionary reference itself and replaces any earlier map, so later
        /// changes the caller makes to that dictionary are seen here.
        /// </summary>
        public static void InitBlOrderSources(Dictionary<string, Dictionary<int, string>> sources)
        {
            _blOrderSources = sources;
        }
        /// <summary>
        /// Returns "source_name" when both the source and the id are in the map, otherwise
        /// "source_id". For example, source "shop" with id 5 and map {shop: {5: "Main"}} gives
        /// "shop_Main"; with no entry for 5 it gives "shop_5", the same text as OrderSourceWithId.
        /// </summary>
        static string OrderSourceWithName(string source, int sourceId)
        {
            if (!_blOrderSources.ContainsKey(source))
            {
                return $"{source}_{sourceId}";
            }
            if (!_blOrderSources[source].ContainsKey(sourceId))
            {
                return $"{source}_{sourceId}";
            }
            return source + "_" + _blOrderSources[source][sourceId];
        }

        /// <summary>
        /// Takes the order total straight from TotalPriceBrutto instead of summing the lines,
        /// unlike the receipt and order overloads.
        /// </summary>
        public static ErpOrder ConvertToErpOrder(this BaselinkerInvoice invoice, UserInfo.UserSettings _userSettings)
        {
            var ret = new ErpOrder
            {
                OrderId = invoice.OrderId,
                Currency = invoice.Currency,
                PaymentMethod = invoice.Payment,
                Invoice = new InvoiceData
                {
                    Id = invoice.InvoiceId,
                    SaleDate = invoice.DateSell.UnixTimeStampToDateTime(),
                    InvoiceAddress = invoice.InvoiceAddress,
                    InvoiceCity = invoice.InvoiceCity,
                    InvoiceCompany = invoice.InvoiceCompany,
                    InvoiceCountryCodeIso2 = invoice.InvoiceCountryCode,
                    InvoiceFullname = invoice.InvoiceFullname,
                    Nip = invoice.InvoiceNip,
                    InvoicePostcode = invoice.InvoicePostcode,
                    AdditionalInfo = invoice.AdditionalInfo,
                    SeriesId = invoice.SeriesId,
                    FullNumber = invoice.Number
                },
                Products = new List<ProductData>(),
                Delivery = new DeliveryData(),
                OrderTotal = invoice.TotalPriceBrutto
            };
            // A missing exchange rate is stored as 0.
            ret.Invoice.ExchangeRate = invoice.ExchangeRate ?? 0;
            // ExchangeDate is set only when the text matches exactly yyyy-MM-dd; null or any other
            // format leaves it at its default.
            if (DateTime.TryParseExact(invoice.ExchangeDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exchangeDate))
            {
                ret.Invoice.ExchangeDate = exchangeDate;

            }
            ret.Invoice.ExchangeCurrency = invoice.ExchangeCurrency;
            // Only the first item whose name starts with DeliveryPrefix counts as shipping, and
            // later prefixed items stay products. It is removed from invoice.Items before the
            // product loop so it is not also emitted as a product. Replace strips every occurrence
            // of the prefix, so prefix "DEL " and name "DEL Courier" give the method "Courier".
            var delivery = invoice.Items.FirstOrDefault(x => x.Name.StartsWith(_userSettings.DeliveryPrefix));
            if (delivery != null)
            {
                invoice.Items.Remove(delivery);
                ret.Delivery.IsSet = true;
                ret.Delivery.DeliveryMethod = delivery.Name.Replace(_userSettings.DeliveryPrefix, "");
                ret.Delivery.DeliveryPrice = delivery.PriceBrutto;
                ret.Delivery.Quantity = delivery.Quantity;
            }
            foreach (var item in invoice.Items)
            {
                var product = new ProductData
                {
                    Ean = item.Ean,
                    Name = item.Name,
                    GrossPrice = item.PriceBrutto,
                    Quantity = item.Quantity,
                    Sku = item.Sku,
                    TaxRate = item.TaxRate
                };
                ret.Products.Add(product);
            }
            // For WZ-numbered documents whose exchange currency is PLN, the amounts are multiplied
            // into PLN and the exchange fields are cleared, so the result reads as a plain PLN
            // document; gross 10.00 at rate 4.30 becomes 43.00. This runs after the delivery line
            // is separated, so the delivery price is converted as well.
            if (ret.Invoice.FullNumber.StartsWith("WZ") && ret.Invoice.ExchangeCurrency == "PLN")
            {
                foreach (var product in ret.Products)
                {
                    product.GrossPrice = product.GrossPrice * ret.Invoice.ExchangeRate;
                }
                ret.Delivery.DeliveryPrice = ret.Delivery.DeliveryPrice * ret.Invoice.ExchangeRate;
                ret.OrderTotal = ret.OrderTotal * ret.Invoice.ExchangeRate;
                ret.Invoice.ExchangeCurrency = "";
                ret.Invoice.ExchangeRate = 0;
                ret.Currency = "PLN";
            }
            // Keeps only the SKU text before the first occurrence of SplitSkuAtString: "AB-12|red"
            // split at "|" gives "AB-12", and a SKU without the separator is kept whole.
            if (!string.IsNullOrEmpty(_userSettings.SplitSkuAtString))
            {
                foreach (var product in ret.Products)
                {
                    product.Sku = product.Sku.Split(_userSettings.SplitSkuAtString)[0];
                }
            }
            // Documents in a listed series are flagged so that the customer is not updated from
            // mapping.
            if(_userSettings.DontUpdateCustomerBySeriesIds.Contains(ret.Invoice.SeriesId))
            {
                ret.DontUpdateCustomerFromMapping = true;
            }
            return ret;
        }

        /// <summary>
        /// AddressParser splits the single address line into street, house and flat, and every
        /// other null argument becomes an empty string.
        /// </summary>
        static ErpAddress BuildAddress(string fullName, string company, string nip, string addressLine, string postCode, string city, string state, string countryCode, string phone, string email)
        {
            var (street, housenumber, flat) = AddressParser.Split(addressLine);
            return new ErpAddress
            {
                FullName = fullName ?? "",
                Company = company ?? "",
                Nip = nip ?? "",
                Street = street,
                HouseNumber = housenumber,
                FlatNumber = flat,
                PostCode = postCode ?? "",
                City = city ?? "",
                State = state ?? "",
                CountryCode = countryCode ?? "",
                Phone = phone ?? "",
                Email = email ?? ""
            };
        }

        /// <summary>
        /// Receipts carry no currency or total here, so the currency is fixed to PLN and the total
        /// is summed below.
        /// </summary>
        public static ErpOrder ConvertToErpOrder(this BaselinkerReceipt receipt, UserInfo.UserSettings _userSettings)
        {
            var ret = new ErpOrder
            {
                OrderId = receipt.OrderId,
                Currency = "PLN",
                PaymentMethod = receipt.PaymentMethod,
                Delivery = new DeliveryData(),
                Invoice = new InvoiceData
                {
                    FullNumber = receipt.ReceiptFullNr,
                    Id = receipt.ReceiptId,
                    SeriesId = receipt.SeriesId,
                    Nip = receipt.Nip
                },
                Products = new List<ProductData>()
            };

            var totalPriceBrutto = 0m;

            // Delivery detection works as for invoices: the first prefixed product is taken and
            // removed from receipt.Products.
            var delivery = receipt.Products.FirstOrDefault(x => x.Name.StartsWith(_userSettings.DeliveryPrefix));
            if (delivery != null)
            {
                receipt.Products.Remove(delivery);
                ret.Delivery.IsSet = true;
                ret.Delivery.DeliveryMethod = delivery.Name.Replace(_userSettings.DeliveryPrefix, "");
                ret.Delivery.DeliveryPrice = delivery.PriceBrutto;
                ret.Delivery.Quantity = delivery.Quantity;
                totalPriceBrutto += delivery.PriceBrutto;
            }
            foreach (var item in receipt.Products)
            {
                var product = new ProductData
                {
                    Ean = item.Ean,
                    Name = item.Name,
                    GrossPrice = item.PriceBrutto,
                    Quantity = item.Quantity,
                    Sku = item.Sku,
                    TaxRate = item.TaxRate
                };
                ret.Products.Add(product);
                totalPriceBrutto += item.Quantity * item.PriceBrutto;

            }
            ret.OrderTotal = totalPriceBrutto;
            if (!string.IsNullOrEmpty(_userSettings.SplitSkuAtString))
            {
                foreach (var product in ret.Products)
                {
                    product.Sku = product.Sku.Split(_userSettings.SplitSkuAtString)[0];
                }
            }
            if (_userSettings.DontUpdateCustomerBySeriesIds.Contains(ret.Invoice.SeriesId))
            {
                ret.DontUpdateCustomerFromMapping = true;
            }
            return ret;
        }

        /// <summary>
        /// This is the only overload that fills addresses, pickup point, source names, tags and the
        /// document settings driven by custom fields.
        /// </summary>
        public static ErpOrder ConvertToErpOrder(this BaselinkerOrder order, UserInfo.UserSettings _userSettings)
        {
            // Comments start as the transliterated admin comments, with null staying null, and may
            // be replaced by the note template further down. PickupPointAddress joins only the
            // non-blank point parts with ", ", so name "Point A", a null address, postcode
            // "00-001" and city "Town" give "Point A, 00-001, Town". The delivery address is built
            // with an empty NIP.
            var ret = new ErpOrder
            {
                OrderId = order.OrderId,
                Email = order.Email,
                StatusId = order.OrderStatusId,
                Currency = order.Currency,
                PaymentMethod = order.PaymentMethod,                
                IsCod = order.IsPaymentMethodCod,
                OrderSourceWithId = $"{order.OrderSource}_{order.OrderSourceId}",
                OrderSourceWithName = OrderSourceWithName(order.OrderSource, order.OrderSourceId),
                OrderSourceNumber = order.ExternalOrderId,
                Comments = order.AdminComments?.TransliterateToWindows1250(),
                Invoice = new InvoiceData
                {
                    InvoiceAddress = order.InvoiceAddress,
                    InvoiceCity = order.InvoiceCity,
                    InvoiceCompany = order.InvoiceCompany,
                    InvoiceCountryCodeIso2 = order.InvoiceCountryCode,
                    InvoiceFullname = order.InvoiceFullname,
                    Nip = order.InvoiceNip,
                    InvoicePostcode = order.InvoicePostcode,
                },
                PhoneNumber = order.Phone,
                Delivery = new DeliveryData
                {
                    DeliveryMethod = order.DeliveryMethod,
                    DeliveryPrice = order.DeliveryPrice
                },
                Products = new List<ProductData>(),
                PickupPointCode = order.DeliveryPointId,
                PickupPointAddress = string.Join(", ", new[] { order.DeliveryPointName, order.DeliveryPointAddress, order.DeliveryPointPostcode, order.DeliveryPointCity }.Where(x => !string.IsNullOrWhiteSpace(x))),
                DeliveryAddress = BuildAddress(order.DeliveryFullname, order.DeliveryCompany, "", order.DeliveryAddress, order.DeliveryPostcode, order.DeliveryCity, order.DeliveryState, order.DeliveryCountryCode, order.Phone, order.Email),
                BillingAddress = BuildAddress(order.InvoiceFullname, order.InvoiceCompany, order.InvoiceNip, order.InvoiceAddress, order.InvoicePostcode, order.InvoiceCity, order.InvoiceState, order.InvoiceCountryCode, order.Phone, order.Email)
            };

            // Here the total starts from the order's DeliveryPrice header field rather than from a
            // product line, and each product then adds quantity × price.
            var totalPriceBrutto = order.DeliveryPrice;

            if (order.CustomExtraFields != null)
            {

                foreach (var customField in order.CustomExtraFields)
                {
                    // Every custom field is checked against every setting. When several fields or
                    // map entries match, the last match in iteration order wins, because each
                    // assignment overwrites the one before.
                    if (_userSettings.AdditionalFieldForNumberExtension == customField.Key)
                    {
                        // obcinanie do 3 pierwszych ze wzgledu na ograniczenia firebirda
                        ret.DocumentNumberExtension = customField.Value.String.Trim().Truncate(3).Trim();

                    }

                    if (_userSettings.AdditionalFieldForDocumentSigner == customField.Key)
{
                        ret.DocumentSigner = customField.Value.String.Trim();
                    }
                    // A category or cash register is chosen only on an exact match between the
                    // field id and the trimmed field value.
                    foreach (var additionalFieldSetting in _userSettings.AdditionalFieldToCategoryMap)
                    {
                        if (additionalFieldSetting.FieldId == customField.Key && additionalFieldSetting.FieldValue == customField.Value.String.Trim())
                        {
                            ret.DocumentCategory = additionalFieldSetting.CategoryId;
                        }
                    }
                    foreach (var additionalFieldSetting in _userSettings.AdditionalFieldToCashRegisterMap)
                    {
                        if (additionalFieldSetting.FieldId == customField.Key && additionalFieldSetting.FieldValue == customField.Value.String.Trim())
                        {
                            ret.CashRegistry = additionalFieldSetting.CashRegisterId;
                        }
                    }
                    // The order is flagged when the field's trimmed value equals the value
                    // configured for that field id.
                    if(_userSettings.DontUpdateCustomerByAdditionalField.TryGetValue(customField.Key,out string fieldValue))
                    {
                        if(customField.Value.String.Trim()== fieldValue)
                        {
                            ret.DontUpdateCustomerFromMapping = true;
                        }
                    }
                }
            }

            foreach (var item in order.Products)
            {
                var product = new ProductData
                {
                    Ean = item.Ean,
                    Name = item.Name,
                    GrossPrice = item.PriceBrutto,
                    Quantity = item.Quantity,
                    Sku = item.Sku,
                    TaxRate = item.TaxRate
                };
                // A position description is filled only when enabled; the second flag picks
                // AuctionId over Attributes, and null becomes empty.
                if (_userSettings.AddPositionDescription)
                {
                    if (_userSettings.ExternalOfferIdToPositionDescription)
                    {
                        product.PositionDescription = item.AuctionId ?? "";
                    }
                    else
                    {
                        product.PositionDescription = item.Attributes ?? "";
                    }
                }
                ret.Products.Add(product);
                totalPriceBrutto += item.Quantity * item.PriceBrutto;

            }
            // The total is final at this point, so FillOrderTags gets the same value as
            // OrderTotal.
            ret.OrderTotal = totalPriceBrutto;

            // Build tags for placeholders
            FillOrderTags(ret, order, totalPriceBrutto);

            // Optionally render comments using template
            if (_userSettings.BaselinkerNotesFromTemplate && !string.IsNullOrWhiteSpace(_userSettings.NoteTemplate))
            {
                // The rendered template fully replaces the transliterated admin comments, using
                // the tags just filled.
                ret.Comments = Templates.RenderNoteTemplate(_userSettings.NoteTemplate, ret.Tags);
            }

            // SKU trimming runs after the tags and template, neither of which uses SKUs.
            if (!string.IsNullOrEmpty(_userSettings.SplitSkuAtString))
            {
                foreach(var product in ret.Products)
                {
                    product.Sku = product.Sku.Split(_userSettings.SplitSkuAtString)[0];
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Writes placeholder values into the Tags dictionary the order already holds, overwriting
        /// any existing entry with the same key.
        /// </summary>
        private static void FillOrderTags(ErpOrder ret, BaselinkerOrder order, decimal totalPriceBrutto)
        {
            // Tags
            var tags = ret.Tags;
            var blDate = order.DateAdd.UnixTimeStampToDateTime();
            // name split
            var invoiceName = (!string.IsNullOrWhiteSpace(order.InvoiceFullname)) ? order.InvoiceFullname : order.DeliveryFullname;
            // First and last names come from the invoice name, or from the delivery name when that
            // is blank, split at the first space into at most two parts. "A B C" gives first name
            // "A" and last name "B C", and a single word leaves the last name empty.
            var parts = (invoiceName ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);

            tags["[numery_przesylek]"] = order.DeliveryPackageNr ?? "";
            // [numer_zamowienia] and [numer_zamowienia_zewnetrzny] both hold ExternalOrderId,
            // while the internal id goes to [numer_zamowienia_oms].
            tags["[numer_zamowienia]"] = order.ExternalOrderId ?? "";
            tags["[numer_zamowienia_zewnetrzny]"] = order.ExternalOrderId ?? "";
            tags["[login_klienta]"] = order.UserLogin ?? "";
            tags["[sposob_platnosci]"] = order.PaymentMethod ?? "";
            tags["[data_zlozenia]"] = blDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            tags["[data_zlozenia_pelna]"] = blDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Amounts use decimal.ToString() with the current culture, unlike the dates above,
            // which use the invariant culture.
            tags["[koszt_dostawy]"] = order.DeliveryPrice.ToString();
            tags["[suma_zamowienia]"] = totalPriceBrutto.ToString();
            // Sum without shipping: a total of 40 with delivery 15 gives 25.
            tags["[suma_zamowienia_bez_przesylki]"] = (totalPriceBrutto - order.DeliveryPrice).ToString();
            tags["[komentarz_klienta]"] = order.UserComments ?? "";
            tags["[komentarz_sprzedawcy]"] = order.AdminComments ?? "";
            tags["[numer_zamowienia_oms]"] = order.OrderId.ToString();
            tags["[zrodlo_zamowienia]"] = ret.OrderSourceWithName ?? "";
            tags["[email_klienta]"] = order.Email ?? "";
            tags["[imie_klienta]"] = parts.Length > 0 ? parts[0] : "";
            tags["[nazwisko_klienta]"] = parts.Length > 1 ? parts[1].Trim() : "";
            // Null parts are interpolated as empty text, so missing fields leave extra spaces
            // instead of being dropped as in PickupPointAddress.
            tags["[adres_dostawy]"] = $"{order.DeliveryFullname} {order.DeliveryCompany} {order.DeliveryAddress} {order.DeliveryPostcode} {order.DeliveryCity}";
            tags["[sposob_wysylki]"] = order.DeliveryMethod ?? "";
            tags["[sposob_wysylki_zrodlo]"] = order.DeliveryMethod ?? ""; // alias
            tags["[punkt_odbioru]"] = ret.PickupPointCode ?? "";
            tags["[adres_punktu_odbioru]"] = ret.PickupPointAddress ?? "";

            // Custom extra fields as [pole_dodatkowe_n]
            if (order.CustomExtraFields != null)
            {
                foreach (var kv in order.CustomExtraFields)
                {
                    // Each extra field becomes [pole_dodatkowe_<key>]. Text takes precedence over
                    // a date, dates use yyyy-MM-dd, and a field with neither value gets no tag.
                    if (kv.Value != null)
                    {
                        if (kv.Value.String != null)
                            tags[$"[pole_dodatkowe_{kv.Key}]"] = kv.Value.String.Trim();
                        else if (kv.Value.Date.HasValue)
                            tags[$"[pole_dodatkowe_{kv.Key}]"] = kv.Value.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                }
            }
        }
    }
}
