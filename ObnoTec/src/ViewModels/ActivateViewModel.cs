/*
 * Drives the licence activation dialog, which returns true when the program may go on (activated
 * or trial continued) and false when cancelled. While the dialog is open, a background loop polls
 * the server with the typed serial and shows its activation counts or a connection error. Online
 * activation posts the form and machine identifiers, then turns the reply into a key checked
 * against this machine. Offline activation builds the key from a code the user gets on the website
 * through the QR image or link. Form fields are written to licence.json on close without
 * activation, then read back and deleted on the next open.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using ObnoTec.Framework;
using ObnoTec.Helpers;
using ObnoTec.Localization;
using ObnoTec.Models;
using QRCoder;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// Holds the form values kept in licence.json between openings of the dialog; its property
    /// names match those of the view model it is filled from and copied into.
    /// </summary>
    internal class ActivateFields
    {
        public string SerialNumber { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class ActivateViewModel : WindowViewModel<bool>
    {
        /// <summary>
        /// Backing fields for the bound form; _serialNumber is shared by SerialNumber and
        /// SerialNumber2.
        /// </summary>
        private string _serialNumber, _country, _city, _name, _email;
        private string _info;
        private Language _language;
        private bool _isError;
        private string _activationCode;
        /// <summary>
        /// open is read by the polling thread and written by the UI thread, so both go through
        /// openLocker; activated stops Deactivate from saving the form after a successful
        /// activation.
        /// </summary>
        private bool open, activated;

        [Required]
        [SerialNumber]
        public string SerialNumber
        {
            get { return _serialNumber; }
            // Besides itself, the setter notifies the alias SerialNumber2 and both Can flags,
            // because each of them depends on the serial.
            set
            {
                if (_serialNumber != value)
                {
                    _serialNumber = value;
                    NotifyChange(() => SerialNumber);
                    NotifyChange(() => SerialNumber2);
                    NotifyChange(() => CanActivateOnline);
                    NotifyChange(() => CanActivateOnWebsite);
                }
            }
        }

        /// <summary>
        /// Second binding point for the same serial; reads and writes go through SerialNumber, so
        /// two inputs bound to either name stay in step and both are validated.
        /// </summary>
        [Required]
        [SerialNumber]
        public string SerialNumber2 { get { return SerialNumber; } set { SerialNumber = value; } }

        [Required]
        public string Country
        {
            get { return _country; }
            set
            {
                // Only the online flag depends on Country, City and Name, so only it is
                // re-notified by these setters.
                if (_country != value)
                {
                    _country = value;
                    NotifyChange(() => Country);
                    NotifyChange(() => CanActivateOnline);
                }
            }
        }

        [Required]
        public string City
        {
            get { return _city; }
            set
            {
                if (_city != value)
                {
                    _city = value;
                    NotifyChange(() => City);
                    NotifyChange(() => CanActivateOnline);
                }
            }
        }

        [Required]
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    NotifyChange(() => Name);
                    NotifyChange(() => CanActivateOnline);
                }
            }
        }

        [Required]
        [Email]
        public string Email
        {
            get { return _email; }
            set
            {
                // Email is not part of CanActivateOnline; ActivateOnline checks it when called, so
                // no flag needs notifying here.
                if (_email != value)
                {
                    _email = value;
                    NotifyChange(() => Email);
                }
            }
        }

        public Language Language
        {
            get { return _language; }
            set
            {
                // The casts force a reference comparison, so assigning an equal but distinct
                // Language instance still raises the change.
                if ((object)_language != (object)value)
                {
                    _language = value;
                    NotifyChange(() => Language);
                }
            }
        }

        public string Info
        {
            get { return _info; }
            set
            {
                if (_info != value)
                {
                    _info = value;
                    NotifyChange(() => Info);
                }
            }
        }

        public bool IsError
        {
            get { return _isError; }
            set
            {
                if (_isError != value)
                {
                    _isError = value;
                    NotifyChange(() => IsError);
                }
            }
        }

        public bool CanActivateOnline
        {
            get
            {
                // Email is left out here: a filled serial, country, city and name with an empty
                // email enable the action, and ActivateOnline then shows InvalidEmail.
                return !String.IsNullOrWhiteSpace(SerialNumber) &&
                    !String.IsNullOrWhiteSpace(Country) &&
                    !String.IsNullOrWhiteSpace(City) &&
                    !String.IsNullOrWhiteSpace(Name);
            }
        }

        public bool CanActivateOnWebsite
        {
            get
            {
                // PCCode is not tested, since it is always computed from the machine.
                return !String.IsNullOrWhiteSpace(SerialNumber) &&
                    !String.IsNullOrWhiteSpace(ActivationCode);
            }
        }

        public bool CanContinueTrial
        {
            // A trial with 0 or fewer days left disables continuing; ContinueTrial applies the
            // same test when called.
            get { return TrialDaysRemaining > 0; }
        }

        public int TrialDaysRemaining { get; private set; }

        /// <summary>
        /// Computed anew on every read; it is the same identifier that CheckKey receives when a
        /// generated key is validated.
        /// </summary>
        public string PCCode { get { return SecurityUtility.GetUniqueID(); } }

        public string ActivationCode
        {
            get { return _activationCode; }
            set
            {
                if (_activationCode != value)
                {
                    _activationCode = value;
                    NotifyChange(() => ActivationCode);
                    NotifyChange(() => CanActivateOnWebsite);
                }
            }
        }

        public BitmapImage QrOpenActivateLink
        {
            get
            {
                // A new image is built on each read, encoding the same address OpenActivateLink
                // opens: the translated activation link plus "?code=" and PCCode. ECC level Q
                // keeps the code readable with part of it damaged; GetGraphic draws 20 pixels per
                // module in black on white with no quiet zone.
                var generator = new QRCodeGenerator();
                var data = generator.CreateQrCode(
                    Translate.String("https://[ActivateLink]/") + "?code=" + PCCode,
                    QRCodeGenerator.ECCLevel.Q);
                var qrCode = new QRCode(data);
                var image = qrCode.GetGraphic(20, Color.Black, Color.White, false);
                return BitmapExtensions.ToBitmapImage(image);
            }
        }

        private readonly object openLocker = new object();

        public ActivateViewModel(int trialDaysRemaining)
        {
            TrialDaysRemaining = trialDaysRemaining;
            Language = LanguageHelper.GetCurrentLanguage();
        }

        public override void Activate()
        {
            // Set before the thread starts so that its first check does not see false and exit at
            // once.
            lock (openLocker)
                open = true;
            ThreadHelper.Start(() =>
            {
                // Polls about once a second until Deactivate clears open; the flag is only seen at
                // the next pass, so one more request may run after the dialog closes.
                while (true)
                {
                    lock (openLocker)
                    {
                        if (!open)
                            break;
                    }
                    try
                    {
                        var url = FrameworkApplication.Url + "OnlineCheck";
                        // SerialNumber is read at each pass, so the status follows what the user
                        // is typing.
                        var result = WebHelper.HttpGet(url, new { serial = SerialNumber });
                        if (result != null && result.StartsWith("key"))
                        {
                            // A reply such as "key 2 5" gives used 2 and available 5, shown as 2
                            // used and 3 still available; a malformed number throws and lands in
                            // the catch below.
                            var splitResult = result.Split(' ');
                            var used = int.Parse(splitResult[1]);
                            var available = int.Parse(splitResult[2]);
                            Info = Translate.String(String.Format("[ActivationStatus]: [UsedActivations]: {0} [AvailableActivations]: {1}", used, available - used));
                            IsError = false;
                        }
                        else if (result == "ok" || result == "nokey")
                        {
                            // These replies carry no counts, so any earlier status or error is
                            // cleared.
                            Info = "";
                            IsError = false;
                        }
                        else
                        {
                            // Any other reply, including null, is shown the same as a failed
                            // request.
                            Info = Translate.String("NoInternet");
                            IsError = true;
                        }
                    }
                    catch
                    {
                        Info = Translate.String("NoInternet");
                        IsError = true;
                    }
                    Thread.Sleep(1000);
                }
            });

            // Restores fields left by an earlier unfinished activation; the file is deleted after
            // reading so values load once, and Deactivate writes them again if this session also
            // ends without activating. A missing or unreadable file is ignored and the fields stay
            // empty.
            try
            {
                var filePath = PathHelper.CommonAppData("licence.json");
                var licenceData = File.ReadAllText(filePath);
                var fields = JsonConvert.DeserializeObject<ActivateFields>(licenceData);
                this.SetPropertiesFrom(fields);
                File.Delete(filePath);
            }
            catch { }
        }

        public override void Deactivate()
        {
            lock (openLocker)
                open = false;

            // After success the fields are not saved, so the next opening starts blank; on cancel
            // or trial continuation they are kept for next time.
            if (!activated)
            {
                var filePath = PathHelper.CommonAppData("licence.json");
                var fields = new ActivateFields();
                fields.SetPropertiesFrom(this);
                var licenceData = JsonConvert.SerializeObject(fields);
                File.WriteAllText(filePath, licenceData);
            }
        }

        public override void Cancel()
        {
            // Closing with false tells the caller that neither activation nor trial continuation
            // happened.
            Close(false);
        }

        public void ActivateOnline()
        {
            // Runs before any request, since Email is the one field the online flag does not
            // check.
            if (!EmailAttribute.IsValidEmail(Email))
            {
                Show.Warning("InvalidEmail");
                return;
            }
            try
            {
                // Null fields are sent as empty strings; besides the form, the post carries
                // several machine identifiers from SecurityUtility.
                var response = WebHelper.HttpPost(FrameworkApplication.Url + "Activate",
                    new
                    {
                        serial = SerialNumber ?? "",
                        pcCode = SecurityUtility.GetUniqueID(),
                        country = Country ?? "",
                        city = City ?? "",
                        name = Name ?? "",
                        mail = Email ?? "",
                        oldSID = SecurityUtility.GetOldSystemSID() ?? "",
                        ids = SecurityUtility.GetAllPossibleIDsString(),
                    });
                // Replies are matched exactly; a null reply passes these equality tests and then
                // throws at StartsWith, ending in the wrapped failure below.
                if (response == "invalid key")
                {
                    Show.Warning("InvalidKey");
                }
                else if (response == "in use")
                {
                    // A key in use leads to the reset request window, carrying the serial and
                    // location fields, only if the user confirms.
                    if (Show.Confirmation("KeyInUse"))
                        Show.Window(new SendKeyResetRequestViewModel(SerialNumber, Country, City, Name));
                }
                else if (response.StartsWith("activated"))
                {
                    var result = WebHelper.ParseKeyValue(response);
                    var key = result["activated"];
                    var version = Version.Parse(result["version"]);
                    // Only major parts are compared: a server version "4.2" against an application
                    // 5.x is refused, while "5.0" or "6.1" are accepted.
                    if (FrameworkApplication.GetVersion().Major > version.Major)
                        Show.Warning("InvalidVersion", result["version"], FrameworkApplication.Version);
                    else
                    {
                        // The returned value, serial and email build the local key, which must
                        // pass CheckKey against this machine's identifier before anything is
                        // saved.
                        var generatedKey = SecurityUtility.CreateKey(key, SerialNumber, Email);
                        if (SecurityUtility.CheckKey(generatedKey, SecurityUtility.GetUniqueID()))
                        {
                            File.WriteAllText(App.LicenceFile, generatedKey);
                            Show.Notice("ActivatedSuccessfully");
                            App.LicenceKey = SerialNumber;
                            // Marked before closing so that a later Deactivate does not save the
                            // form back to licence.json.
                            activated = true;
                            Close(true);
                        }
                        else
                            throw new Exception("Invalid HASH");
                    }
                }
                else
                    throw new Exception("Invalid activation result");
            }
            catch (Exception exc)
            {
                // Every failure in this method, including unexpected replies and key mismatches,
                // reaches the caller as one exception with the translated ActivationFailed text,
                // keeping the cause as inner exception.
                throw new Exception(Translate.String("ActivationFailed"), exc);
            }
        }

        public void ActivateOnWebsite()
        {
            try
            {
                // The literal "offline" stands where ActivateOnline passes the email; the key
                // check, saving and closing that follow match ActivateOnline.
                var generatedKey = SecurityUtility.CreateKey(ActivationCode, SerialNumber, "offline");
                if (SecurityUtility.CheckKey(generatedKey, SecurityUtility.GetUniqueID()))
                {
                    File.WriteAllText(App.LicenceFile, generatedKey);
                    Show.Notice("ActivatedSuccessfully");
                    App.LicenceKey = SerialNumber;
                    activated = true;
                    Close(true);
                }
                else
                    throw new Exception("Invalid HASH");
            }
            catch (Exception exc)
            {
                throw new Exception(Translate.String("ActivationFailed"), exc);
            }
        }

        public void OpenActivateLink()
        {
            // Opens the same address that QrOpenActivateLink encodes.
            ProcessHelper.OpenSite(Translate.String(@"https://[ActivateLink]/") + "?code=" + PCCode);
        }

        public void ContinueTrial()
        {
            // Returns true only while trial days remain, so with 0 days this closes the dialog as
            // if cancelled.
            Close(TrialDaysRemaining > 0);
        }
    }
}
