/*
 * Plain data shapes for payment amounts, addresses, order items, authentication data and extra
 * fields, with no behaviour of their own. Amount extends AmountBase with tax and detail
 * breakdowns. AmountConversion pairs a source and a target AmountBase with a factor, and the IVR
 * variants carry the same kind of data under lower-case member names.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
	public class Address
	{
		public string Street { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string PostalCode { get; set; }
		public string Country { get; set; }
		public string Phone { get; set; }
	}

	public class Amount : AmountBase
	{
		public List<TaxDetail> Taxes { get; set; }
		public List<AmountDetail> Details { get; set; }
	}

	public class AmountBase
	{
		public string Currency { get; set; }
		public decimal Total { get; set; }
	}

	public class AmountConversion
	{
		public AmountBase From { get; set; }
		public AmountBase To { get; set; }
		/// <summary>
		/// Factor is a double while the totals it relates are decimals.
		/// </summary>
		public double Factor { get; set; }
	}

	public class AmountDetail
	{
		public string Kind { get; set; }
		public decimal Amount { get; set; }
	}

	public class AuthData
	{
		public string Login { get; set; }
		public string Seed { get; set; }
		public string Nonce { get; set; }
		public string TranKey { get; set; }
	}

	public class AuthenticatedModel
	{
		public AuthData Auth { get; set; }
	}

	public class Field
	{
		public string Keyword { get; set; }
		public string Value { get; set; }
		public string DisplayOn { get; set; }
	}

	public class Item
	{
		public string SKU { get; set; }
		public string Name { get; set; }
		public string Category { get; set; }
		public string Qty { get; set; }
		public decimal Price { get; set; }
		public decimal Tax { get; set; }
	}

	public class AmountBaseIVR
	{
		public string currency { get; set; }
		public decimal total { get; set; }
	}

	public class AmountConversionIVR
	{
		public ConversionIVR conversion { get; set; }
		public string currency { get; set; }
		public decimal total { get; set; }
	}
}
