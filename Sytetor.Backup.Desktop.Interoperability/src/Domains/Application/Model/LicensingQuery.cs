/*
 * Carries the inputs for a licensing lookup: an optional provider, two keys and extra data. Every
 * property is marked JsonIgnore, so Newtonsoft.Json serializes an instance as an empty object.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class LicensingQuery
	{
		[JsonIgnore]
		public LicenseProvider? LicenseProvider
		{
			get;
			set;
		}

		[JsonIgnore]
		public string LicenseMasterKey
		{
			get;
			set;
		}

		[JsonIgnore]
		public string LicenseSecondaryKey
		{
			get;
			set;
		}

		[JsonIgnore]
		public IDictionary<string, object> AdditionalData
		{
			get;
			set;
		}
	}
}
