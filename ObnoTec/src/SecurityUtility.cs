/*
 * Derives a machine ID from hardware and registry data, and uses it to create and check licence
 * keys and dated trial keys kept in a licence file. GetLicenceKey is the entry point. It gathers
 * every ID this machine can produce and accepts a key hashed against any of them. A key that
 * matched a fallback ID is hashed again for the preferred ID from GetUniqueID. All hashes come
 * from Sha1 salted with pass and are cut to 12 characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObnoTec
{
	public static class SecurityUtility
	{
		static string pass = "LICENCE_SALT_PLACEHOLDER";

		/// <summary>
		/// Tries the BIOS UUID first, then the processor ID, then the hashed registry product ID.
		/// Each failure falls through to the next source, so only the last one can throw.
		/// </summary>
		public static string GetUniqueID()
		{
			try
			{
				string uuid = GetSystemUUID();
				if (!string.IsNullOrEmpty(uuid))
					return NormalizeUUID(uuid);
			}
			catch { }
			try
			{
				return GetProcessorID();
			}
			catch { }
			return GetSystemSID();
		}

		public static string GetSystemUUID()
		{
			using (ManagementObjectSearcher searcher = 
				new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
			{
				foreach (ManagementObject obj in searcher.Get())
				{
					string uuid = obj["UUID"]?.ToString();
					if (!string.IsNullOrEmpty(uuid) && 
						!uuid.StartsWith("FFFFFFFF", StringComparison.OrdinalIgnoreCase) && 
						uuid != "00000000-0000-0000-0000-000000000000")
						return uuid;
				}
			}
			throw new Exception("UUID not available");
		}

		/// <summary>
		/// Drops the dashes and keeps the first 12 characters, so "12345678-ABCD-..." becomes
		/// "12345678ABCD".
		/// </summary>
		private static string NormalizeUUID(string uuid)
		{
			return uuid.Replace("-", "").Substring(0, 12).ToUpperInvariant();
		}

		public static string GetProcessorID()
		{
			using (ManagementObjectSearcher searcher = 
				new ManagementObjectSearcher("Select ProcessorID From Win32_processor"))
			using (ManagementObjectCollection col = searcher.Get())
				foreach (var obj in col)
					return obj["ProcessorID"].ToString();
			throw new Exception("Failed to get processor ID");
		}

		public static string GetSystemSID()
		{
			// Open the base key for HKEY_LOCAL_MACHINE
			using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
				Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
			using (RegistryKey current = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
				if (current != null)
					return Sha1(current.GetValue("ProductId").ToString()).Substring(5, 12);
			throw new Exception("Failed to get system ID");
		}

		public static string GetOldSystemSID()
		{
			try
			{
				var scope = new ManagementScope("\\root\\cimv2");
				var query = new SelectQuery("SELECT * FROM Win32_UserAccount");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
					foreach (ManagementObject envVar in searcher.Get())
					{
						string sid = envVar["SID"].ToString();
						if (!string.IsNullOrEmpty(sid))
							return Sha1(sid).Substring(5, 12);
					}
			}
			catch { }
			return "noSID";
		}

		/// <summary>
		/// Tries each date from today to today+30 and returns the offset whose trial key equals
		/// key. It returns 0 when none matches, so an expired key, or one made for another ID,
		/// reads as 0.
		/// </summary>
		public static int CheckDaysRemaining(string key, string sid)
		{
			for (int i = 0; i <= 30; i++)
			{
				var date = DateTime.Now.Date.AddDays(i);
				if (key == CreateTrialKey(date, sid))
					return i;
			}
			return 0;
		}

		public static string CreateTrialKey(DateTime date, string sid)
		{
			return Sha1(string.Format("{0}_{1}_{2}_{3}",
				date.Year, date.Month, date.Day, sid));
		}
		
		public static string CreateKey(string hash, string serial, string email)
		{
			return serial + hash.ToUpperInvariant() + email;
		}

		/// <summary>
		/// Key layout is a 14-character serial, then the 12-character hash at offset 14, then an
		/// email or "offline" from offset 26. The hash part is upper-cased before the compare, so
		/// its case does not matter.
		/// </summary>
		public static bool CheckKey(string key, string sid)
		{
			if (key.Length < 26)
				return false;
			return CreateHash(key.Substring(0, 14), sid) == key.Substring(14, 12).ToUpperInvariant();
		}

		public static string SetEmail(string key, string email)
		{
			return key.Substring(0, 26) + email;
		}

		public static bool IsOffline(string key)
		{
			try
			{
				return key.Substring(26) == "offline";
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static string GetEmail(string key)
		{
			try
			{
				var email = key.Substring(26);
				MailAddress m = new MailAddress(email);
				return email;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string GetSerial(string key)
		{
			return key.Substring(0, 14);
		}
		
		/// <summary>
		/// Salted twice: the serial is hashed with pass, and that upper-case hex is hashed again
		/// with pass and the upper-cased ID. Characters 5 to 16 of the result are kept.
		/// </summary>
		public static string CreateHash(string serial, string sid)
		{
			return Sha1(pass + Sha1(pass + serial.ToUpperInvariant()).ToUpperInvariant() + sid.ToUpperInvariant()).Substring(5, 12).ToUpperInvariant();
		}

		/// <summary>
		/// Returns the 40-character upper-case hex digest of the ASCII bytes of text.
		/// </summary>
		public static string Sha1(string text)
		{
			using (var sha = new SHA1Managed())
				return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", "");
		}

		/// <summary>
		/// For a valid full key it returns the serial and sets days to -1. Otherwise it returns
		/// null, with days set to the trial days left, or 0 once expired. A missing file gets a
		/// trial key dated 15 days ahead, so the first check finds 15 days, and each later day
		/// finds one fewer.
		/// </summary>
		public static string GetLicenceKey(string licenceFile, out int days)
		{
			string currentKey;
			string currentUuid = GetUniqueID();
			string[] allIDs = GetAllPossibleIDs();
			
			if (File.Exists(licenceFile))
			{
				currentKey = File.ReadAllText(licenceFile);
				string serial = GetSerial(currentKey);

				string matchingID = null;
				foreach (string id in allIDs)
				{
					if (CheckKey(currentKey, id))
					{
						matchingID = id;
						break;
					}
				}

				// A key made for a fallback ID is rewritten for the current preferred ID, keeping
				// its serial and whatever email GetEmail accepts.
				if (matchingID != null && matchingID != currentUuid)
				{
					currentKey = CreateKey(CreateHash(serial, currentUuid), serial, GetEmail(currentKey));
					File.WriteAllText(licenceFile, currentKey);
				}

				if (matchingID != null)
				{
					days = -1;
					return GetSerial(currentKey);
				}
			}
			else
			{
				var date = DateTime.Now.Date.AddDays(15);
				currentKey = CreateTrialKey(date, currentUuid);
				File.WriteAllText(licenceFile, currentKey);
			}

			// Check days remaining against each possible ID (for trial licenses)
			foreach (string id in allIDs)
			{
				days = CheckDaysRemaining(currentKey, id);
				if (days > 0)
					return null;
			}
			
			days = 0;
			return null;
		}

		/// <summary>
		/// The order is UUID, processor ID, registry hash, then account SID hash. Failing sources
		/// are skipped and duplicates removed, so the array can be empty.
		/// </summary>
		public static string[] GetAllPossibleIDs()
		{
			var ids = new List<string>();
			
			try
			{
				string uuid = GetSystemUUID();
				if (!string.IsNullOrEmpty(uuid))
					ids.Add(NormalizeUUID(uuid));
			}
			catch { }
			
			try { ids.Add(GetProcessorID()); } catch { }
			
			try { ids.Add(GetSystemSID()); } catch { }

			string oldSid = GetOldSystemSID();
			if (oldSid != "noSID")
				ids.Add(oldSid);

			return ids.Distinct().ToArray();
		}

		public static string GetAllPossibleIDsString()
		{
			return string.Join("|", GetAllPossibleIDs());
		}
	}
}
