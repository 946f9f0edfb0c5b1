/*
 * Collects serial number, country, city, name and email, and enables sending only when all of them
 * are filled and the email is valid. It then sends a licence key reset request by HTTP GET and
 * closes on an "ok" reply.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ObnoTec;
using ObnoTec.Framework;
using ObnoTec.Helpers;
using ObnoTec.Localization;

namespace ObnoTec.ViewModels
{
	public class SendKeyResetRequestViewModel : WindowViewModel
	{
		string _email;
		string _serialNumber;
		string _country;
		string _city;
		string _name;

		/// <summary>
		/// Each setter also raises CanSendRequest, so the send control re-evaluates on every edit.
		/// </summary>
		[Required, SerialNumber]
		public string SerialNumber { get { return _serialNumber; } set { if(_serialNumber != value) { _serialNumber = value; NotifyChange(() => SerialNumber); NotifyChange(() => CanSendRequest); } } }

		[Required]
		public string Country { get { return _country; } set { if(_country != value) { _country = value; NotifyChange(() => Country); NotifyChange(() => CanSendRequest); } } }
		[Required]
		public string City { get { return _city; } set { if(_city != value) { _city = value; NotifyChange(() => City); NotifyChange(() => CanSendRequest); } } }
		[Required]
		public string Name { get { return _name; } set { if(_name != value) { _name = value; NotifyChange(() => Name); NotifyChange(() => CanSendRequest); } } }

		[Required, Email]
		public string Email { get { return _email; } set { if(_email != value) { _email = value; NotifyChange(() => Email); NotifyChange(() => CanSendRequest); } } }

		public bool CanSendRequest { get { return !string.IsNullOrWhiteSpace(SerialNumber) && !string.IsNullOrWhiteSpace(Country) && !string.IsNullOrWhiteSpace(City) && !string.IsNullOrWhiteSpace(Name) && EmailAttribute.IsValidEmail(Email); } }

		/// <summary>
		/// The fields are set directly, so no change notifications fire; Email starts unset and is
		/// left for the user to enter.
		/// </summary>
		public SendKeyResetRequestViewModel(string serialNumber, string country, string city, string name)
		{
			_serialNumber = serialNumber;
			_country = country;
			_city = city;
			_name = name;
		}

		public void SendRequest()
		{
			try
			{
				// The serial number is upper-cased before sending, and the other values go as
				// entered.
				string response = WebHelper.HttpGet(FrameworkApplication.Url + "ResetRequest", new { serialno = SerialNumber.ToUpper(), country = Country, city = City, name = Name, email = Email });

				// Any reply other than exactly "ok" counts as a failure, and the server's text is
				// carried in the message.
				if(response != "ok")
					throw new Exception("Licence key reset request failed: " + response);

				Show.Notice("ResetRequestSuccessfull");
				Close();
			}
			catch(Exception ex)
			{
				// Every failure, including one from the notice or the close, is rethrown with a
				// translated message and the original as the inner exception.
				throw new Exception(Translate.String("ResetRequestFailed"), ex);
			}
		}
	}
}
