/*
 * Reads named columns from an OleDb data reader, turning missing columns and database nulls into
 * null and unparseable numbers into 0. Dates may come as DateTime or as text with one of three
 * separators, and are joined with a separate time column.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObnoTec
{
	static class ReaderExtensions
	{
		/// <summary>
		/// Keeps only digits, dots and minus signs, so units and spaces are dropped before parsing.
		/// </summary>
		static readonly Regex doubleFilter = new Regex(@"[^0-9.-]");
		static readonly Regex intFilter = new Regex(@"[^0-9-]");
		
		/// <summary>
		/// An unknown column name becomes null, just like DBNull, so callers can't tell a missing
		/// column from an empty one.
		/// </summary>
		static object GetValue(this OleDbDataReader reader, string name)
		{
			try
			{
				var val = reader[name];
				if(val == null || val is DBNull)
					return null;
				
				return val;
			}
			catch (IndexOutOfRangeException )
			{
				return null;
			}
		}
		
		public static string GetString(this OleDbDataReader reader, string name)
		{
			var val = reader.GetValue(name);
			return val != null ? val.ToString() : null;
		}
		
		public static double GetDouble(this OleDbDataReader reader, string name)
		{
			try
			{
				var val = reader.GetValue(name);
				var str = val.ToString();
				
				if(val == null || string.IsNullOrWhiteSpace(str))
					return 0;
				
				// Commas become dots, then extra dots are trimmed from the end: "1,234.5" becomes
				// "1.234.5", then "1.234." and "1.234", which parses as 1.234.
				str = str.Replace(',', '.');
				str = doubleFilter.Replace(str, "");
				
				while (str.Count(c => c == '.') > 1)
					str = str.Substring(0,str.Length - 1);
				
				return double.Parse(str, CultureInfo.InvariantCulture);
			}
			catch
			{
				return 0;
			}
		}
		
		public static int GetInt(this OleDbDataReader reader, string name)
		{
			try
			{
				var val = reader.GetValue(name);
				if(val == null || string.IsNullOrWhiteSpace(val.ToString()))
					return 0;
				
				// "-12 mm" gives -12; text with no digits fails conversion and returns 0.
				return Convert.ToInt32( intFilter.Replace(val.ToString(), "") );
			}
			catch
			{
				return 0;
			}
		}
		
		public static DateTime GetDateTime(this OleDbDataReader reader, string dateName, string timeName)
		{
			string date = "", time = (string)reader.GetValue(timeName);
			try
			{
				DateTime dt = DateTime.MinValue;
				try
				{
					dt = (DateTime)reader.GetValue(dateName);
				}
				catch
				{
					bool foundFormat = false;
					date = (string)reader.GetValue(dateName);
					
					// This code block will attempt up to 3 common date formats
					foreach (char c in new[] { '-', '.', '/' })
					{
						// Terminate the loop if a format is found
						try
						{
							string[] str = date.Split(c);
							int p1 = int.Parse(str[0]);
							int p2 = int.Parse(str[1]);
							int p3 = int.Parse(str[2]);
							// A four-digit first part is read as year-month-day; otherwise a
							// middle part above 12 means month-day-year, and anything else is read
							// as day-month-year.
							dt = str[0].Trim().Length == 4 ? new DateTime(p1, p2, p3) : (p2 > 12 ? new DateTime(p3, p1, p2) : new DateTime(p3, p2, p1));
							foundFormat = true;
							break;
						} catch {}
					}
					if (!foundFormat)
						throw new Exception("invalid date");
				}
				
				// Parse time, converting a 12-hour timestamp to 24-hour
				var match = Regex.Match(time, @"(\d+):(\d+)(:(\d+))?( (AM|PM))?", RegexOptions.IgnoreCase);
				// "7:05 PM" gives hour 19 and "12:30 AM" gives hour 0; seconds are matched but not
				// used.
				bool isPM = match.Groups[6].Success && match.Groups[6].Value.ToLower() == "pm";
				var hour = int.Parse(match.Groups[1].Value);
				var min = int.Parse(match.Groups[2].Value);
				if(isPM && hour != 12)
					hour+=12;
				else if(match.Groups[6].Success && !isPM && hour == 12)
					hour = 0;
				
				return new DateTime(dt.Year, dt.Month, dt.Day, hour, min, 0);
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to decode DateTime (DATE:'" + date + "' TIME:'" + time + "')", ex);
			}
		}
		
		public static int GetFieldIndex(this OleDbDataReader reader, string fieldName)
		{
			// Names are compared exactly and case-sensitively.
			for (int i = 0; i < reader.FieldCount; i++)
			{
				if(reader.GetName(i) == fieldName)
					return i;
			}
			
			return -1;
		}
	}
}
