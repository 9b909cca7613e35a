/*
 * Attribute recording a product type string, an optional licensing date and a default feature
 * override, and deriving from the product type which monitors are turned on.
 */
using System;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.CommandLine;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.IO.Compression;
using System.Net.Http;

namespace ObtaLio
{
	internal sealed class ObtaLioBackendConfigAttribute : Attribute
	{
		public string ProductType;
		public DateTime LicensingDate;
		public string DefaultFeaturesOverride;
		// monitors...
		public bool HasHealthMonitor;
		public bool HasRegMonitor;
		public bool HasStorMonitor;
		

		public ObtaLioBackendConfigAttribute(string producttype, int lyear, int lmonth, int lday, string defaultfeatures)
		{
			ProductType = producttype;
			LicensingDate = DateTime.MinValue;
			DefaultFeaturesOverride = defaultfeatures;
			// A year of zero or less leaves LicensingDate at DateTime.MinValue. Otherwise an
			// impossible month or day makes the DateTime constructor throw.
			if(lyear > 0)
			{
				LicensingDate = new DateTime(lyear,lmonth,lday);
			}

			// Each monitor flag comes from an exact, case-sensitive comparison with fixed product
			// type strings.
			HasHealthMonitor = (producttype != "DxOdyssey" && producttype != "DxPlus");

			HasRegMonitor = false;

			HasStorMonitor = producttype == "DxEnterprise";
		}
	}
}
