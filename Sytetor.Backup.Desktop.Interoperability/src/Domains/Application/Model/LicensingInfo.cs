/*
 * Holds the outcome of a licensing query: the provider, the resulting status, a message and
 * numeric code, when that status was recorded, and extra provider-specific data.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class LicensingInfo
	{
		public LicenseProvider LicenseProvider
		{
			get;
			set;
		}

		public LicensingStatus LicensingStatus
		{
			get;
			set;
		}

		public string Message
		{
			get;
			set;
		}

		public int StatusCode
		{
			get;
			set;
		}

		public DateTime StatusDate
		{
			get;
			set;
		}

		public Dictionary<string, object> AdditionalData
		{
			get;
			set;
		}

		public bool IsValid(out string validationMessage)
		{
			validationMessage = "Ok";
			return validationMessage == "Ok";
		}
	}
}
