/*
 * Holds every user setting as a change-notifying property that WPF views can bind to, and moves
 * those settings to and from the option table as key/value text rows. The constructor fills every
 * field through SetDefaults, which chains the graph, protocol and registration default groups.
 * Load then overwrites whichever properties have a stored row, matching each row's key to a
 * property name by reflection. Save walks the same readable and writable properties and turns each
 * value into text with ValueToDb, while ValueFromDb reverses this through an ordered list of
 * per-type converters that fall back to a type default on bad text. Because keys are property
 * names, renaming a property stops its stored value from loading.
 */
using ObnoTec.Controls;
using ObnoTec.Data;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObnoTec.Framework
{
    /// <summary>
    /// Each settable property stores into its own field and raises a change only when the new value
    /// differs, so assigning the same value again, as Load and the default methods often do, raises
    /// no extra notifications. Read-only properties here are computed from other properties and are
    /// neither saved nor loaded, because Save needs a setter and Load needs CanWrite.
    /// </summary>
    public sealed class Options : NotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the properties below. They start at their type defaults and get their
        /// real starting values only through the setters that the constructor calls.
        /// </summary>
        private string _port;
        private string _language;
        private bool _isConfidential;
        private ulong _lastBluetoothAddress;
        private string _lastBluetoothName;
        private bool _addedDefaultTemplates;
        private bool _masterKeyBackedUp;
        private DateTime? _lastDatabaseBackupDate;
        private string _name;
        private string _businessName;
        private string _department;
        private string _address;
        private string _postCode;
        private string _country;
        private string _phoneNumber;
        private string _faxNumber;
        private byte[] _logo;
        private Color _brandingColor;
        private Color _workColor1;
        private Color _workColor2;
        private Color _workColor3;
        private Color _workColor4;
        private Color _restColor1;
        private Color _restColor2;
        private Color _restColor3;
        private Color _restColor4;
        private Color _templateColor1;
        private Color _templateColor2;
        private Color _stimColor1;
        private Color _stimColor2;
        private Color _stimColor3;
        private Color _stimColor4;
        private ViewMode _viewMode;
        private TimeSpan _defaultViewableTimeOfGraph;
        private int _defaultGraphScale;
        private Color _regaColor;
        private TimeSpan _maxTimeOfRega;
        private int _minMicroVoltLevel;
        private bool _isFilled;
        private bool __smoothScrolling;
        private GraphEngine _graphEngine;
        private TimeSpan _soundPromptDelay;
        private bool _isMarkerMinimumVisible;
        private bool _isMarkerPeakVisible;
        private bool _isMarkerRangeVisible;
        private bool _isMarkerAverageVisible;
        private bool _isMarkerMedianVisible;
        private bool _isMarkerAverageDeviationVisible;
        private bool _isMarkerLowerQuartileVisible;
        private bool _isMarkerUpperQuartileVisible;
        private bool _isMarkerInterQuartileRangeVisible;
        private bool _isMarkerStandardDeviationVisible;
        private bool _isMarkerSDByAverageVisible;
        private bool _isMarkerIQRByAverageVisible;
        private bool _isMarkerPowerVisible;
        private bool _isMarkerMvcVisible;
        private bool _isMarkerModeVisible;
        private long _defaultConditionId;
        private int _rest;
        private int _work;
        private int _trials;
        private int _assessmentTrials;
        private bool _disableChannel1Threshold;
        private bool _disableChannel2Threshold;
        private bool _rememberLastConfiguration;
        private bool _enableGraphAutoScale;
        private WorkRestPrompt _workRestPrompt;
        private WeightUnits _weightUnits;

        public String Port
        {
            get => _port;
            set
            {
                if (this._port != value)
                {
                    this._port = value;
                    this.NotifyChange(() => this.Port);
                }
            }
        }
        /// <summary>
        /// SetDefaults sets this to "en", and SaveLanguage can write it on its own without saving
        /// anything else.
        /// </summary>
        public String Language
        {
            get => _language;
            set
            {
                if (this._language != value)
                {
                    this._language = value;
                    this.NotifyChange(() => this.Language);
                }
            }
        }
        /// <summary>
        /// Written on its own by SaveIsConfidential as well as by Save. SetDefaults does not touch
        /// it, so it keeps the field default false until it is loaded or set.
        /// </summary>
        public Boolean IsConfidential
        {
            get => _isConfidential;
            set
            {
                if (this._isConfidential != value)
                {
                    this._isConfidential = value;
                    this.NotifyChange(() => this.IsConfidential);
                }
            }
        }
        /// <summary>
        /// True once Name holds any non-whitespace text. SetRegistrationDefaults sets Name to
        /// empty, so a fresh or reset instance reports false. It has no setter, so it is never
        /// stored.
        /// </summary>
        public Boolean IsRegistered => !String.IsNullOrWhiteSpace(Name);
        /// <summary>
        /// Stored by the general ToString path of ValueToDb as decimal text and read back with
        /// Convert.ToUInt64. SaveBluetooth writes it together with LastBluetoothName.
        /// </summary>
        public UInt64 LastBluetoothAddress
        {
            get => _lastBluetoothAddress;
            set
            {
                if (this._lastBluetoothAddress != value)
                {
                    this._lastBluetoothAddress = value;
                    this.NotifyChange(() => this.LastBluetoothAddress);
                }
            }
        }
        public String LastBluetoothName
        {
            get => _lastBluetoothName;
            set
            {
                if (this._lastBluetoothName != value)
                {
                    this._lastBluetoothName = value;
                    this.NotifyChange(() => this.LastBluetoothName);
                }
            }
        }
        public Boolean AddedDefaultTemplates
        {
            get => _addedDefaultTemplates;
            set
            {
                if (this._addedDefaultTemplates != value)
                {
                    this._addedDefaultTemplates = value;
                    this.NotifyChange(() => this.AddedDefaultTemplates);
                }
            }
        }
        public Boolean MasterKeyBackedUp
        {
            get => _masterKeyBackedUp;
            set
            {
                if (this._masterKeyBackedUp != value)
                {
                    this._masterKeyBackedUp = value;
                    this.NotifyChange(() => this.MasterKeyBackedUp);
                }
            }
        }
        /// <summary>
        /// Nullable, so a missing or empty stored value loads as null. Load then replaces null with
        /// the current time and saves it at once.
        /// </summary>
        public DateTime? LastDatabaseBackupDate
        {
            get => _lastDatabaseBackupDate;
            set
            {
                if (this._lastDatabaseBackupDate != value)
                {
                    this._lastDatabaseBackupDate = value;
                    this.NotifyChange(() => this.LastDatabaseBackupDate);
                }
            }
        }
        public String Name
        {
            get => _name;
            set
            {
                if (this._name != value)
                {
                    this._name = value;
                    this.NotifyChange(() => this.Name);
                }
            }
        }
        public String BusinessName
        {
            get => _businessName;
            set
            {
                if (this._businessName != value)
                {
                    this._businessName = value;
                    this.NotifyChange(() => this.BusinessName);
                }
            }
        }
        public String Department
        {
            get => _department;
            set
            {
                if (this._department != value)
                {
                    this._department = value;
                    this.NotifyChange(() => this.Department);
                }
            }
        }
        /// <summary>
        /// Also raises a change for AddressInOneLine, because that property is recomputed from this
        /// one on every read.
        /// </summary>
        public String Address
        {
            get => _address;

            set
            {
                if (this._address != value)
                {
                    this._address = value;
                    this.NotifyChange(() => this.Address);
                    this.NotifyChange(() => this.AddressInOneLine);
                }
            }
        }
        /// <summary>
        /// Replaces each CRLF or bare LF with a single space, so "A\r\nB" becomes "A B". A lone CR
        /// is left in place.
        /// </summary>
        public String AddressInOneLine => Regex.Replace(Address, @"\r?\n", " ");
        public String PostCode
        {
            get => _postCode;
            set
            {
                if (this._postCode != value)
                {
                    this._postCode = value;
                    this.NotifyChange(() => this.PostCode);
                }
            }
        }
        public String Country
        {
            get => _country;
            set
            {
                if (this._country != value)
                {
                    this._country = value;
                    this.NotifyChange(() => this.Country);
                }
            }
        }
        public String PhoneNumber
        {
            get => _phoneNumber;
            set
            {
                if (this._phoneNumber != value)
                {
                    this._phoneNumber = value;
                    this.NotifyChange(() => this.PhoneNumber);
                }
            }
        }
        public String FaxNumber
        {
            get => _faxNumber;
            set
            {
                if (this._faxNumber != value)
                {
                    this._faxNumber = value;
                    this.NotifyChange(() => this.FaxNumber);
                }
            }
        }
        /// <summary>
        /// The inequality test compares array references, not contents, so assigning a new array
        /// with identical bytes still raises changes for Logo and LogoImage. Save stores the bytes
        /// as Base64 text.
        /// </summary>
        public Byte[] Logo
        {
            get => _logo;
            set
            {
                if (this._logo != value)
                {
                    this._logo = value;
                    this.NotifyChange(() => this.Logo);
                    this.NotifyChange(() => this.LogoImage);
                }
            }
        }
        /// <summary>
        /// Builds a new BitmapImage from the logo bytes on every read rather than caching one. It
        /// returns null when there are no bytes or when decoding fails, because the empty catch
        /// swallows any error from the stream setup or EndInit.
        /// </summary>
        public BitmapImage LogoImage
        {
            get
            {
                if (Logo != null && Logo.Length > 0)
                {
                    try
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = new MemoryStream(Logo);
                        image.EndInit();
                        return image;
                    }
                    catch { }
                }
                return null;
            }
        }
        /// <summary>
        /// Changing this also notifies HeaderColor and HeaderDarkColor, since both are computed
        /// from it.
        /// </summary>
        public Color BrandingColor
        {
            get => _brandingColor;
            set
            {
                if (this._brandingColor != value)
                {
                    this._brandingColor = value;
                    this.NotifyChange(() => this.BrandingColor);
                    this.NotifyChange(() => this.HeaderColor);
                    this.NotifyChange(() => this.HeaderDarkColor);
                }
            }
        }
        public Color HeaderColor => BrandingColor;
        /// <summary>
        /// Scales the scRGB red, green and blue channels by 0.7 at full opacity, so a channel at
        /// ScR 1.0 becomes 0.7. scRGB is linear, so the resulting 0-255 bytes are not simply the
        /// sRGB bytes times 0.7.
        /// </summary>
        public Color HeaderDarkColor => Color.FromScRgb(1.0f, HeaderColor.ScR * 0.7f, HeaderColor.ScG * 0.7f, HeaderColor.ScB * 0.7f);
        /// <summary>
        /// Each work colour setter also notifies its matching WorkColorNFill, which is derived from
        /// it. Rest, template and stimulation colours have no derived property to notify.
        /// </summary>
        public Color WorkColor1
        {
            get => _workColor1;
            set
            {
                if (this._workColor1 != value)
                {
                    this._workColor1 = value;
                    this.NotifyChange(() => this.WorkColor1);
                    this.NotifyChange(() => this.WorkColor1Fill);
                }
            }
        }
        public Color WorkColor2
        {
            get => _workColor2;
            set
            {
                if (this._workColor2 != value)
                {
                    this._workColor2 = value;
                    this.NotifyChange(() => this.WorkColor2);
                    this.NotifyChange(() => this.WorkColor2Fill);
                }
            }
        }
        public Color WorkColor3
        {
            get => _workColor3;
            set
            {
                if (this._workColor3 != value)
                {
                    this._workColor3 = value;
                    this.NotifyChange(() => this.WorkColor3);
                    this.NotifyChange(() => this.WorkColor3Fill);
                }
            }
        }
        public Color WorkColor4
        {
            get => _workColor4;
            set
            {
                if (this._workColor4 != value)
                {
                    this._workColor4 = value;
                    this.NotifyChange(() => this.WorkColor4);
                    this.NotifyChange(() => this.WorkColor4Fill);
                }
            }
        }
        public Color RestColor1
        {
            get => _restColor1;
            set
            {
                if (this._restColor1 != value)
                {
                    this._restColor1 = value;
                    this.NotifyChange(() => this.RestColor1);
                }
            }
        }
        public Color RestColor2
        {
            get => _restColor2;
            set
            {
                if (this._restColor2 != value)
                {
                    this._restColor2 = value;
                    this.NotifyChange(() => this.RestColor2);
                }
            }
        }
        public Color RestColor3
        {
            get => _restColor3;
            set
            {
                if (this._restColor3 != value)
                {
                    this._restColor3 = value;
                    this.NotifyChange(() => this.RestColor3);
                }
            }
        }
        public Color RestColor4
        {
            get => _restColor4;
            set
            {
                if (this._restColor4 != value)
                {
                    this._restColor4 = value;
                    this.NotifyChange(() => this.RestColor4);
                }
            }
        }
        public Color TemplateColor1
        {
            get => _templateColor1;
            set
            {
                if (this._templateColor1 != value)
                {
                    this._templateColor1 = value;
                    this.NotifyChange(() => this.TemplateColor1);
                }
            }
        }
        public Color TemplateColor2
        {
            get => _templateColor2;
            set
            {
                if (this._templateColor2 != value)
                {
                    this._templateColor2 = value;
                    this.NotifyChange(() => this.TemplateColor2);
                }
            }
        }
        public Color StimColor1
        {
            get => _stimColor1;
            set
            {
                if (this._stimColor1 != value)
                {
                    this._stimColor1 = value;
                    this.NotifyChange(() => this.StimColor1);
                }
            }
        }
        public Color StimColor2
        {
            get => _stimColor2;
            set
            {
                if (this._stimColor2 != value)
                {
                    this._stimColor2 = value;
                    this.NotifyChange(() => this.StimColor2);
                }
            }
        }
        public Color StimColor3
        {
            get => _stimColor3;
            set
            {
                if (this._stimColor3 != value)
                {
                    this._stimColor3 = value;
                    this.NotifyChange(() => this.StimColor3);
                }
            }
        }
        public Color StimColor4
        {
            get => _stimColor4;
            set
            {
                if (this._stimColor4 != value)
                {
                    this._stimColor4 = value;
                    this.NotifyChange(() => this.StimColor4);
                }
            }
        }
        public ViewMode ViewMode
        {
            get => _viewMode;
            set
            {
                if (this._viewMode != value)
                {
                    this._viewMode = value;
                    this.NotifyChange(() => this.ViewMode);
                }
            }
        }
        public TimeSpan DefaultViewableTimeOfGraph
        {
            get => _defaultViewableTimeOfGraph;
            set
            {
                if (this._defaultViewableTimeOfGraph != value)
                {
                    this._defaultViewableTimeOfGraph = value;
                    this.NotifyChange(() => this.DefaultViewableTimeOfGraph);
                }
            }
        }
        public Int32 DefaultGraphScale
        {
            get => _defaultGraphScale;
            set
            {
                if (this._defaultGraphScale != value)
                {
                    this._defaultGraphScale = value;
                    this.NotifyChange(() => this.DefaultGraphScale);
                }
            }
        }
        public Color RegaColor
        {
            get => _regaColor;
            set
            {
                if (this._regaColor != value)
                {
                    this._regaColor = value;
                    this.NotifyChange(() => this.RegaColor);
                }
            }
        }
        public TimeSpan MaxTimeOfRega
        {
            get => _maxTimeOfRega;
            set
            {
                if (this._maxTimeOfRega != value)
                {
                    this._maxTimeOfRega = value;
                    this.NotifyChange(() => this.MaxTimeOfRega);
                }
            }
        }
        public Int32 MinMicroVoltLevel
        {
            get => _minMicroVoltLevel;
            set
            {
                if (this._minMicroVoltLevel != value)
                {
                    this._minMicroVoltLevel = value;
                    this.NotifyChange(() => this.MinMicroVoltLevel);
                }
            }
        }
        public Boolean IsFilled
        {
            get => _isFilled;
            set
            {
                if (this._isFilled != value)
                {
                    this._isFilled = value;
                    this.NotifyChange(() => this.IsFilled);
                }
            }
        }
        public Boolean SmoothScrolling
        {
            get => __smoothScrolling;
            set
            {
                if (this.__smoothScrolling != value)
                {
                    this.__smoothScrolling = value;
                    this.NotifyChange(() => this.SmoothScrolling);
                }
            }
        }
        /// <summary>
        /// Derived fill colours: each one passes its work colour through WithAlpha with 100. They
        /// have no setter, so they are never stored.
        /// </summary>
        public Color WorkColor1Fill => WorkColor1.WithAlpha(100);
        public Color WorkColor2Fill => WorkColor2.WithAlpha(100);
        public Color WorkColor3Fill => WorkColor3.WithAlpha(100);
        public Color WorkColor4Fill => WorkColor4.WithAlpha(100);
        public GraphEngine GraphEngine
        {
            get => _graphEngine;
            set
            {
                if (this._graphEngine != value)
                {
                    this._graphEngine = value;
                    this.NotifyChange(() => this.GraphEngine);
                }
            }
        }
        public TimeSpan SoundPromptDelay
        {
            get => _soundPromptDelay;
            set
            {
                if (this._soundPromptDelay != value)
                {
                    this._soundPromptDelay = value;
                    this.NotifyChange(() => this.SoundPromptDelay);
                }
            }
        }
        /// <summary>
        /// The IsMarker…Visible flags are found by name in VisibleMarkerFieldCount, so any new flag
        /// must follow the same naming pattern to be counted.
        /// </summary>
        public bool IsMarkerMinimumVisible
        {
            get => _isMarkerMinimumVisible;
            set
            {
                if (this._isMarkerMinimumVisible != value)
                {
                    this._isMarkerMinimumVisible = value;
                    this.NotifyChange(() => this.IsMarkerMinimumVisible);
                }
            }
        }
        public bool IsMarkerPeakVisible
        {
            get => _isMarkerPeakVisible;
            set
            {
                if (this._isMarkerPeakVisible != value)
                {
                    this._isMarkerPeakVisible = value;
                    this.NotifyChange(() => this.IsMarkerPeakVisible);
                }
            }
        }
        public bool IsMarkerRangeVisible
        {
            get => _isMarkerRangeVisible;
            set
            {
                if (this._isMarkerRangeVisible != value)
                {
                    this._isMarkerRangeVisible = value;
                    this.NotifyChange(() => this.IsMarkerRangeVisible);
                }
            }
        }
        public bool IsMarkerAverageVisible
        {
            get => _isMarkerAverageVisible;
            set
            {
                if (this._isMarkerAverageVisible != value)
                {
                    this._isMarkerAverageVisible = value;
                    this.NotifyChange(() => this.IsMarkerAverageVisible);
                }
            }
        }
        public bool IsMarkerMedianVisible
        {
            get => _isMarkerMedianVisible;
            set
            {
                if (this._isMarkerMedianVisible != value)
                {
                    this._isMarkerMedianVisible = value;
                    this.NotifyChange(() => this.IsMarkerMedianVisible);
                }
            }
        }
        public bool IsMarkerAverageDeviationVisible
        {
            get => _isMarkerAverageDeviationVisible;
            set
            {
                if (this._isMarkerAverageDeviationVisible != value)
                {
                    this._isMarkerAverageDeviationVisible = value;
                    this.NotifyChange(() => this.IsMarkerAverageDeviationVisible);
                }
            }
        }
        public bool IsMarkerLowerQuartileVisible
        {
            get => _isMarkerLowerQuartileVisible;
            set
            {
                if (this._isMarkerLowerQuartileVisible != value)
                {
                    this._isMarkerLowerQuartileVisible = value;
                    this.NotifyChange(() => this.IsMarkerLowerQuartileVisible);
                }
            }
        }
        public bool IsMarkerUpperQuartileVisible
        {
            get => _isMarkerUpperQuartileVisible;
            set
            {
                if (this._isMarkerUpperQuartileVisible != value)
                {
                    this._isMarkerUpperQuartileVisible = value;
                    this.NotifyChange(() => this.IsMarkerUpperQuartileVisible);
                }
            }
        }
        public bool IsMarkerInterQuartileRangeVisible
        {
            get => _isMarkerInterQuartileRangeVisible;
            set
            {
                if (this._isMarkerInterQuartileRangeVisible != value)
                {
                    this._isMarkerInterQuartileRangeVisible = value;
                    this.NotifyChange(() => this.IsMarkerInterQuartileRangeVisible);
                }
            }
        }
        public bool IsMarkerStandardDeviationVisible
        {
            get => _isMarkerStandardDeviationVisible;
            set
            {
                if (this._isMarkerStandardDeviationVisible != value)
                {
                    this._isMarkerStandardDeviationVisible = value;
                    this.NotifyChange(() => this.IsMarkerStandardDeviationVisible);
                }
            }
        }
        public bool IsMarkerSDByAverageVisible
        {
            get => _isMarkerSDByAverageVisible;
            set
            {
                if (this._isMarkerSDByAverageVisible != value)
                {
                    this._isMarkerSDByAverageVisible = value;
                    this.NotifyChange(() => this.IsMarkerSDByAverageVisible);
                }
            }
        }
        public bool IsMarkerIQRByAverageVisible
        {
            get => _isMarkerIQRByAverageVisible;
            set
            {
                if (this._isMarkerIQRByAverageVisible != value)
                {
                    this._isMarkerIQRByAverageVisible = value;
                    this.NotifyChange(() => this.IsMarkerIQRByAverageVisible);
                }
            }
        }
        public bool IsMarkerPowerVisible
        {
            get => _isMarkerPowerVisible;
            set
            {
                if (this._isMarkerPowerVisible != value)
                {
                    this._isMarkerPowerVisible = value;
                    this.NotifyChange(() => this.IsMarkerPowerVisible);
                }
            }
        }
        /// <summary>
        /// Counts, by reflection over public property names, the flags that start with IsMarker,
        /// end with Visible and are currently true. With the defaults, Minimum, Peak, Mode,
        /// Average, InterQuartileRange, StandardDeviation, Power and Mvc are on, which gives 8.
        /// This property's own name does not match the pattern, so it does not count itself. No
        /// setter raises a change for it, so its value is recomputed only when read.
        /// </summary>
        public int VisibleMarkerFieldCount => typeof(Options).GetProperties().Where(p => p.Name.StartsWith("IsMarker") && p.Name.EndsWith("Visible")).Where(p => (bool)p.GetValue(this)).Count();
        public bool IsMarkerMvcVisible
        {
            get => _isMarkerMvcVisible;
            set
            {
                if (this._isMarkerMvcVisible != value)
                {
                    this._isMarkerMvcVisible = value;
                    this.NotifyChange(() => this.IsMarkerMvcVisible);
                }
            }
        }
        public bool IsMarkerModeVisible
        {
            get => _isMarkerModeVisible;
            set
            {
                if (this._isMarkerModeVisible != value)
                {
                    this._isMarkerModeVisible = value;
                    this.NotifyChange(() => this.IsMarkerModeVisible);
                }
            }
        }
        /// <summary>
        /// Set to 1 by SetProtocolDefaults. It is stored as decimal text and read back with
        /// Convert.ToInt64.
        /// </summary>
        public Int64 DefaultConditionId
        {
            get => _defaultConditionId;
            set
            {
                if (this._defaultConditionId != value)
                {
                    this._defaultConditionId = value;
                    this.NotifyChange(() => this.DefaultConditionId);
                }
            }
        }
        /// <summary>
        /// The Range attribute and the setter both use the bounds 2 and 99. The setter passes the
        /// incoming value with those bounds to MathHelper.Clamp, so the two places must change
        /// together. Load also goes through this setter, which includes the 0 that a stored value
        /// gets when it cannot be read.
        /// </summary>
        [Range(2, 99)]
        public Int32 Rest
        {
            get => _rest;
            set
            {
                if (this._rest != value)
                {
                    this._rest = MathHelper.Clamp(value, 2, 99);
                    NotifyChange(() => Rest);
                }
            }
        }
        [Range(2, 99)]
        public Int32 Work
        {
            get => _work;
            set
            {
                if (this._work != value)
                {
                    this._work = MathHelper.Clamp(value, 2, 99);
                    NotifyChange(() => Work);
                }
            }
        }
        [Range(2, 99)]
        public Int32 Trials
        {
            get => _trials;
            set
            {
                if (this._trials != value)
                {
                    this._trials = MathHelper.Clamp(value, 2, 99);
                    NotifyChange(() => Trials);
                }
            }
        }
        /// <summary>
        /// Uses narrower bounds than Rest, Work and Trials: both the attribute and the Clamp call
        /// use 2 and 10.
        /// </summary>
        [Range(2, 10)]
        public Int32 AssessmentTrials
        {
            get => _assessmentTrials;
            set
            {
                if (this._assessmentTrials != value)
                {
                    this._assessmentTrials = MathHelper.Clamp(value, 2, 10);
                    NotifyChange(() => AssessmentTrials);
                }
            }
        }
        public Boolean DisableChannel1Threshold
        {
            get => _disableChannel1Threshold;
            set
            {
                if (this._disableChannel1Threshold != value)
                {
                    this._disableChannel1Threshold = value;
                    NotifyChange(() => DisableChannel1Threshold);
                }
            }
        }
        public Boolean DisableChannel2Threshold
        {
            get => _disableChannel2Threshold;
            set
            {
                if (this._disableChannel2Threshold != value)
                {
                    this._disableChannel2Threshold = value;
                    NotifyChange(() => DisableChannel2Threshold);
                }
            }
        }
        public Boolean RememberLastConfiguration
        {
            get => _rememberLastConfiguration;
            set
            {
                if (this._rememberLastConfiguration != value)
                {
                    this._rememberLastConfiguration = value;
                    NotifyChange(() => RememberLastConfiguration);
                }
            }
        }
        public Boolean EnableGraphAutoScale
        {
            get => _enableGraphAutoScale;
            set
            {
                if (this._enableGraphAutoScale != value)
                {
                    this._enableGraphAutoScale = value;
                    NotifyChange(() => EnableGraphAutoScale);
                }
            }
        }
        public WorkRestPrompt WorkRestPrompt
        {
            get => _workRestPrompt;
            set
            {
                if (this._workRestPrompt != value)
                {
                    this._workRestPrompt = value;
                    this.NotifyChange(() => this.WorkRestPrompt);
                }
            }
        }
        public WeightUnits WeightUnits
        {
            get => _weightUnits;
            set
            {
                if (this._weightUnits != value)
                {
                    this._weightUnits = value;
                    this.NotifyChange(() => this.WeightUnits);
                }
            }
        }

        /// <summary>
        /// Every instance starts fully populated with defaults, so Load only has to overwrite the
        /// settings that have stored rows.
        /// </summary>
        public Options()
        {
            this.SetDefaults();
        }
        /// <summary>
        /// Converts a colour string such as "#80ff80" through WPF's ColorConverter. A string it
        /// cannot parse throws, and the default methods that call this do not catch the exception.
        /// </summary>
        private static Color ParseColor(String value)
        {
            return (Color)ColorConverter.ConvertFromString(value);
        }
        /// <summary>
        /// Order matters here. SetGraphDefaults sets EnableGraphAutoScale to true and
        /// SetProtocolDefaults then sets it to false, so a full reset leaves it false. The marker
        /// flags are set by the graph group when App.NewFeatures is false and by the protocol group
        /// when it is true, so a full reset sets them either way. IsConfidential, the Bluetooth
        /// fields, AddedDefaultTemplates, MasterKeyBackedUp and LastDatabaseBackupDate are not
        /// reset here.
        /// </summary>
        public void SetDefaults()
        {
            this.Language = "en";
            this.Port = null;
            this.SetGraphDefaults();
            this.SetProtocolDefaults();
            this.SetRegistrationDefaults();
        }
        /// <summary>
        /// Clears every registration text field, which makes IsRegistered false, and restores the
        /// branding colour and logo from the application defaults.
        /// </summary>
        public void SetRegistrationDefaults()
        {
            this.Name = "";
            this.BusinessName = "";
            this.Department = "";
            this.Address = "";
            this.PostCode = "";
            this.Country = "";
            this.PhoneNumber = "";
            this.FaxNumber = "";
            var brandColor = FrameworkApplication.BrandColor;
            // BrandColor is unpacked as a 0xRRGGBB integer: bits 16-23 give red, bits 8-15 green
            // and bits 0-7 blue, with alpha forced to 0xff. For example, 0x336699 gives red 0x33,
            // green 0x66 and blue 0x99 at full opacity. Any bits above 23 are dropped.
            this.BrandingColor = Color.FromArgb(0xff, (Byte)((brandColor >> 16) & 0xff), (Byte)((brandColor >> 8) & 0xff), (Byte)(brandColor & 0xff));
            // Any failure while loading or converting the default logo is swallowed. Logo then
            // keeps whatever it held before, which during construction is null.
            try
            {
                using (Stream logo = ResourceHelper.GetDefaultLogoImage())
                    this.Logo = logo.ToByteArray();
            }
            catch { }
        }
        /// <summary>
        /// Picks one of two fixed colour palettes by FrameworkApplication.IsRalveTro, then sets the
        /// colour and display defaults that both palettes share.
        /// </summary>
        public void SetGraphDefaults()
        {
            if (FrameworkApplication.IsRalveTro)
            {
                this.WorkColor1 = ParseColor("#0B67C6");
                this.WorkColor2 = ParseColor("#009380");
                this.WorkColor3 = ParseColor("#F27735");
                this.WorkColor4 = ParseColor("#B82867");
                this.RestColor1 = ParseColor("#4FA3FA");
                this.RestColor2 = ParseColor("#10D4BB");
                this.RestColor3 = ParseColor("#FAA679");
                this.RestColor4 = ParseColor("#EA5697");
                this.StimColor1 = ParseColor("#0B67C6");
                this.StimColor2 = ParseColor("#009380");
                this.StimColor3 = ParseColor("#F27735");
                this.StimColor4 = ParseColor("#B82867");
            }
            else
            {
                this.WorkColor1 = Colors.Red;
                this.WorkColor2 = Colors.Green;
                this.WorkColor3 = Colors.Gold;
                this.WorkColor4 = Colors.Blue;
                this.RestColor1 = Colors.Salmon;
                this.RestColor2 = Colors.LimeGreen;
                this.RestColor3 = Colors.Yellow;
                this.RestColor4 = Colors.CornflowerBlue;
                this.StimColor1 = ParseColor("#AA0000");
                this.StimColor2 = ParseColor("#008000");
                this.StimColor3 = ParseColor("#808000");
                this.StimColor4 = ParseColor("#2A2AFF");
            }
            // Template and Rega colours and the graph display values are the same for both
            // palettes. DefaultViewableTimeOfGraph is stored as ticks, so its 30 seconds becomes
            // 300000000 in the database.
            this.TemplateColor1 = Colors.Yellow;
            this.TemplateColor2 = ParseColor("#80ff80");
            this.ViewMode = ViewMode.ViewDual;
            this.DefaultViewableTimeOfGraph = TimeSpan.FromSeconds(30);
            this.DefaultGraphScale = 100;
            this.RegaColor = ParseColor("#C0C0C0");
            // 300 milliseconds, which is saved as 3000000 ticks.
            this.MaxTimeOfRega = TimeSpan.FromMilliseconds(300);
            this.MinMicroVoltLevel = 10;
            this.IsFilled = true;
            this.SmoothScrolling = true;
            // SetProtocolDefaults sets this back to false, so the true value survives only when
            // SetGraphDefaults is called on its own.
            this.EnableGraphAutoScale = true;
            // Marker defaults belong to the graph group only when App.NewFeatures is false. When
            // it is true, SetProtocolDefaults sets the same values instead, so resetting the graph
            // group alone leaves the markers untouched.
            if (!App.NewFeatures)
            {
                this.IsMarkerMinimumVisible = true;
                this.IsMarkerPeakVisible = true;
                this.IsMarkerRangeVisible = false;
                this.IsMarkerModeVisible = true;
                this.IsMarkerAverageVisible = true;
                this.IsMarkerMedianVisible = false;
                this.IsMarkerAverageDeviationVisible = false;
                this.IsMarkerLowerQuartileVisible = false;
                this.IsMarkerUpperQuartileVisible = false;
                this.IsMarkerInterQuartileRangeVisible = true;
                this.IsMarkerStandardDeviationVisible = true;
                this.IsMarkerSDByAverageVisible = false;
                this.IsMarkerIQRByAverageVisible = false;
                this.IsMarkerPowerVisible = true;
                this.IsMarkerMvcVisible = true;
            }
            this.GraphEngine = GraphEngine.Direct2D;
            this.SoundPromptDelay = TimeSpan.FromSeconds(0);
        }
        /// <summary>
        /// Resets session timings, channel thresholds and prompt choices. Rest, Work, Trials and
        /// AssessmentTrials go through their Clamp-calling setters, and 5 lies inside both ranges.
        /// </summary>
        public void SetProtocolDefaults()
        {
            this.DefaultConditionId = 1;
            this.Rest = 5;
            this.Work = 5;
            this.Trials = 5;
            this.AssessmentTrials = 5;
            this.DisableChannel1Threshold = false;
            this.DisableChannel2Threshold = true;
            this.RememberLastConfiguration = true;
            this.EnableGraphAutoScale = false;
            this.WorkRestPrompt = WorkRestPrompt.Voice;
            // IsRalveTro picks 1 and other builds pick 0; ValueToDb later stores the enum as that
            // same integer.
            this.WeightUnits = (WeightUnits)(FrameworkApplication.IsRalveTro ? 1 : 0);
            if (App.NewFeatures)
            {
                this.IsMarkerMinimumVisible = true;
                this.IsMarkerPeakVisible = true;
                this.IsMarkerRangeVisible = false;
                this.IsMarkerModeVisible = true;
                this.IsMarkerAverageVisible = true;
                this.IsMarkerMedianVisible = false;
                this.IsMarkerAverageDeviationVisible = false;
                this.IsMarkerLowerQuartileVisible = false;
                this.IsMarkerUpperQuartileVisible = false;
                this.IsMarkerInterQuartileRangeVisible = true;
                this.IsMarkerStandardDeviationVisible = true;
                this.IsMarkerSDByAverageVisible = false;
                this.IsMarkerIQRByAverageVisible = false;
                this.IsMarkerPowerVisible = true;
                this.IsMarkerMvcVisible = true;
            }
        }

        /// <summary>
        /// Writes every public property that has both a getter and a setter and carries no
        /// IgnoreAttribute, keyed by property name, in a single SaveAll call. Computed read-only
        /// properties such as LogoImage, HeaderDarkColor and VisibleMarkerFieldCount are skipped. A
        /// property whose value is null, such as Port after SetDefaults, is sent with a null value.
        /// </summary>
        public void Save()
        {
            var optionRepository = Repository.Get<IOptionRepository>();
            // GetProperties with no flags returns public instance and static properties. This
            // class declares no static ones, so only the instance settings are gathered.
            var options = typeof(Options)
                            .GetProperties()
                            .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttributes(typeof(IgnoreAttribute), false).Count() == 0)
                            .Select(p => new Option
                            {
                                Key = p.Name,
                                Value = ValueToDb(p.GetValue(this))
                            })
                            .ToArray();
            optionRepository.SaveAll(options);
        }
        /// <summary>
        /// Writes only the Language row, leaving any other unsaved edits in memory, then asks the
        /// app to refresh its title. The key literal must match the property name, because Load
        /// looks rows up by property name.
        /// </summary>
        public void SaveLanguage()
        {
            var optionRepository = Repository.Get<IOptionRepository>();
            optionRepository.Save(new Option { Key = "Language", Value = Language });

            App.RefreshTitle();
        }
        /// <summary>
        /// Stores just the two Bluetooth rows, using the same ValueToDb encoding as Save so that
        /// Load reads them back unchanged.
        /// </summary>
        public void SaveBluetooth()
        {
            var optionRepository = Repository.Get<IOptionRepository>();
            optionRepository.Save(new Option { Key = "LastBluetoothAddress", Value = ValueToDb(LastBluetoothAddress) });
            optionRepository.Save(new Option { Key = "LastBluetoothName", Value = ValueToDb(LastBluetoothName) });
        }
        /// <summary>
        /// Writes only the IsConfidential row as "1" or "0" and refreshes the title, following the
        /// same pattern as SaveLanguage.
        /// </summary>
        public void SaveIsConfidential()
        {
            var optionRepository = Repository.Get<IOptionRepository>();
            optionRepository.Save(new Option { Key = "IsConfidential", Value = ValueToDb(IsConfidential) });

            App.RefreshTitle();
        }
        /// <summary>
        /// Applies stored rows over the current values. Only properties that have a setter and a
        /// row with the same key are assigned, so settings without a row keep their defaults and
        /// rows with unknown keys are ignored. Values go through the public setters, so change
        /// notifications fire and the Clamp-calling setters see every loaded number.
        /// </summary>
        public void Load()
        {
            var optionRepository = Repository.Get<IOptionRepository>();
            var properties = typeof(Options).GetProperties();
            // ToDictionary throws ArgumentException if two rows share a key, and that stops the
            // whole load.
            var optionDictionary = optionRepository.GetAll().ToDictionary(x => x.Key, x => x.Value);

            foreach (var property in properties)
            {
                String optionValue;

                if (property.CanWrite && optionDictionary.TryGetValue(property.Name, out optionValue))
                {
                    // ValueFromDb throws NotSupportedException for a property type that has no
                    // converter. For the types it does handle, bad text yields that type's default
                    // instead of an exception.
                    property.SetValue(this, ValueFromDb(property.PropertyType, optionValue));
                }
            }
            // A database with no backup date, or one stored as empty, gets the current time
            // written straight back, so the next load finds a value.
            if (!LastDatabaseBackupDate.HasValue)
            {
                LastDatabaseBackupDate = DateTime.Now;
                optionRepository.Save(new Option { Key = "LastDatabaseBackupDate", Value = ValueToDb(LastDatabaseBackupDate) });
            }
        }
        /// <summary>
        /// Pairs a type test with a parse function and a fallback value. ValueFromDb uses the first
        /// converter whose CanConvert accepts the property type.
        /// </summary>
        private class Converter
        {
            public Func<Type, Boolean> CanConvert { get; private set; }
            public Func<Type, String, Object> Convert { get; private set; }
            public Func<Type, Object> GetDefault { get; private set; }

            public Converter(
                Func<Type, Boolean> canConvert,
                Func<Type, String, Object> convert,
                Func<Type, Object> getDefault)
            {
                this.CanConvert = canConvert;
                this.Convert = convert;
                this.GetDefault = getDefault;
            }

            /// <summary>
            /// Any exception from the parse function returns the type default instead, so a
            /// malformed row never aborts Load. For example, "abc" for an Int32 gives 0.
            /// </summary>
            public Object ConvertOrDefault(Type type, String value)
            {
                try
                {
                    return this.Convert(type, value);
                }
                catch
                {
                    return this.GetDefault(type);
                }
            }
        }
        /// <summary>
        /// Each test is an exact type match except the enum test. DateTime? is matched separately
        /// from DateTime because a nullable property reports Nullable&lt;DateTime&gt; as its type.
        /// Booleans accept any integer text, so "2" reads as true, but "true" fails Convert.ToInt32
        /// and becomes false. Strings pass through as stored, null included.
        /// </summary>
        private static List<Converter> converters = new List<Converter>
        {
            new Converter(t => t == typeof(String),                 (t, v) => v,                                    t => ""),
            new Converter(t => t == typeof(Int32),                  (t, v) => Convert.ToInt32(v),                   t => 0),
            new Converter(t => t == typeof(Int64),                  (t, v) => Convert.ToInt64(v),                   t => 0),
            new Converter(t => t == typeof(UInt64),                 (t, v) => Convert.ToUInt64(v),                  t => 0),
            new Converter(t => t == typeof(Boolean),                (t, v) => Convert.ToInt32(v) != 0,              t => false),
            new Converter(t => t.IsEnum,                            (t, v) => Enum.ToObject(t, Convert.ToInt32(v)), t => Enum.ToObject(t, 0)),
            new Converter(t => t == typeof(TimeSpan),               (t, v) => new TimeSpan(Int64.Parse(v)),         t => TimeSpan.Zero),
            new Converter(t => t == typeof(DateTime),               (t, v) => new DateTime(Int64.Parse(v)),         t => DateTime.MinValue),
            new Converter(t => t == typeof(DateTime?),              (t, v) => String.IsNullOrEmpty(v) ? new DateTime?() : new DateTime(Int64.Parse(v)),         t => null),
            new Converter(t => t == typeof(Color),                  (t, v) =>
            {
                // The stored text is the decimal form of a 32-bit ARGB value. Text that
                // UInt32.Parse rejects falls back to opaque black.
                var x = UInt32.Parse(v.ToString());

                // Splits the value into bytes with alpha highest. For example, 4294901760, which
                // is 0xFFFF0000, gives alpha 255, red 255, green 0 and blue 0, which is opaque
                // red.
                return Color.FromArgb((Byte)((x & 0xff000000) >> 0x18), (Byte)((x & 0x00ff0000) >> 0x10), (Byte)((x & 0x0000ff00) >> 0x08), (Byte)((x & 0x000000ff)));
            }, t => Color.FromArgb(0xff, 0x00, 0x00, 0x00)),
            new Converter(t => t == typeof(Byte[]),                 (t, v) => Convert.FromBase64String(v),          t => new Byte[0])
        };
        /// <summary>
        /// Encodes a value as text in the form ValueFromDb expects. Null returns null, which
        /// ValueFromDb reads back as null for strings and DateTime? and as a zero-like default for
        /// the other types.
        /// </summary>
        private static String ValueToDb(Object value)
        {
            if (value == null)
                return null;

            var type = value.GetType();

            // TimeSpan and DateTime are stored as tick counts. A nullable DateTime that has a
            // value boxes to a plain DateTime, so it takes this branch too. DateTime Kind is not
            // kept, so a loaded date has Unspecified kind.
            if (value is TimeSpan)
                return ((TimeSpan)value).Ticks.ToString();
            if (value is DateTime)
                return ((DateTime)value).Ticks.ToString();
            // Booleans become "1" or "0", the integer form that the Boolean converter reads back.
            if (value is Boolean)
                return (((bool)value) ? 1 : 0).ToString();
            // Enums are replaced by their integer text and then fall through to the final
            // ToString, because the later Color and Byte[] tests do not match a string. For
            // example, an enum member with value 2 is stored as "2".
            if (type.IsEnum)
                value = ((int)value).ToString();
            if (value is Color)
            {
                var color = (Color)value;
                // Packs alpha into the top byte and blue into the lowest, the reverse of the Color
                // converter's split. Opaque black packs to 4278190080.
                var x = ((UInt32)color.A << 24) | ((UInt32)color.R << 16) | ((UInt32)color.G << 8) | color.B;

                return x.ToString();
            }
            // Byte arrays such as the logo are stored as Base64 text.
            if (value is Byte[])
                return Convert.ToBase64String((Byte[])value);
            
            // Strings and the integer types reach this fallback and are stored with their own
            // ToString.
            return value.ToString();
        }
        /// <summary>
        /// Returns the result of the first converter that accepts the type. Types with no converter
        /// throw NotSupportedException, so a new setting of any other type needs a converter in the
        /// list and a matching branch in ValueToDb.
        /// </summary>
        private static Object ValueFromDb(Type type, String value)
        {
            foreach (var converter in converters)
            {
                if (converter.CanConvert(type))
                    return converter.ConvertOrDefault(type, value);
            }
            throw new NotSupportedException();
        }
    }
}
