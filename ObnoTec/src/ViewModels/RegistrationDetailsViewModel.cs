/*
 * Edits the practice's registration details, logo and branding colour as a copy of App.Options.
 * Activate fills the properties from the options, and OK writes them back, saves and closes.
 * Cancel closes without writing, so edits that were not confirmed are dropped. The logo is held as
 * raw file bytes and turned into a displayable image on demand. Only Name raises CanOK, since it
 * is the one property here marked Required.
 */
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using ObnoTec.Framework;
using ObnoTec.Models;
using System.Windows.Media.Imaging;
using System.IO;

namespace ObnoTec.ViewModels
{
	public class RegistrationDetailsViewModel : WindowViewModel
	{
		private string _name;
		[Required]
		public string Name
		{
			get => _name;
			set
			{
				if (_name != value)
				{
					_name = value;
					NotifyChange(() => Name);
					NotifyChange(() => CanOK);
				}
			}
		}

		private string _businessName;
		public string BusinessName
		{
			get => _businessName;
			set
			{
				if (_businessName != value)
				{
					_businessName = value;
					NotifyChange(() => BusinessName);
				}
			}
		}

		private string _department;
		public string Department
		{
			get => _department;
			set
			{
				if (_department != value)
				{
					_department = value;
					NotifyChange(() => Department);
				}
			}
		}

		private string _address;
		public string Address
		{
			get => _address;
			set
			{
				if (_address != value)
				{
					_address = value;
					NotifyChange(() => Address);
				}
			}
		}

		private string _postCode;
		public string PostCode
		{
			get => _postCode;
			set
			{
				if (_postCode != value)
				{
					_postCode = value;
					NotifyChange(() => PostCode);
				}
			}
		}

		private string _country;
		public string Country
		{
			get => _country;
			set
			{
				if (_country != value)
				{
					_country = value;
					NotifyChange(() => Country);
				}
			}
		}

		private string _phoneNumber;
		public string PhoneNumber
		{
			get => _phoneNumber;
			set
			{
				if (_phoneNumber != value)
				{
					_phoneNumber = value;
					NotifyChange(() => PhoneNumber);
				}
			}
		}

		private string _faxNumber;
		public string FaxNumber
		{
			get => _faxNumber;
			set
			{
				if (_faxNumber != value)
				{
					_faxNumber = value;
					NotifyChange(() => FaxNumber);
				}
			}
		}

		private byte[] _logo;
		public byte[] Logo
		{
			get => _logo;
			set
			{
				// Arrays compare by reference, so each file read produces a new array and raises
				// notifications even when the same image is picked again.
				if (_logo != value)
				{
					_logo = value;
					NotifyChange(() => Logo);
					NotifyChange(() => LogoImage);
				}
			}
		}

		/// <summary>
		/// Rebuilt from the bytes on every read; the Logo setter also announces this property so
		/// the preview refreshes.
		/// </summary>
		public BitmapImage LogoImage => ResourceHelper.LoadImage(Logo);

		private Color _brandingColor;
		public Color BrandingColor
		{
			get => _brandingColor;
			set
			{
				if (_brandingColor != value)
				{
					_brandingColor = value;
					NotifyChange(() => BrandingColor);
				}
			}
		}

		public bool CanOK => IsValid;

		public void ChangeLogo()
		{
			string imagePath = Show.OpenFileDialog(null, "Image Files|*.jpg;*.png;*.gif;*.bmp");
			// A null path leaves the current logo untouched; otherwise the whole file is read into
			// memory.
			if (imagePath != null)
				Logo = File.ReadAllBytes(imagePath);
		}

		public override void Activate()
		{
			this.SetPropertiesFrom(App.Options);
		}

		public void OK()
		{
			App.Options.SetPropertiesFrom(this);
			App.Options.Save();
			Close();
		}

		public override void Cancel()
		{
			Close();
		}
	}
}
