/*
 * Builds display strings for RalveTro sessions and modes: duty cycles as work/rest counts, and
 * translation keys for mode names, with related modes grouped under one key.
 */
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
	internal static class RalveTroHelper
	{
		public static string FormatDutyCycle(int work, int rest)
		{
			return string.Format("{0}/{1}", work, rest);
		}

		public static string FormatDutyCycle(int odd, int even, int rest)
		{
			return string.Format("{0}+{1}/{2}", odd, even, rest);
		}

		/// <summary>
		/// Reciprocal sessions show both channel work times, so work 5, even work 7 and rest 20
		/// give "5+7/20"; other channel modes give "5/20".
		/// </summary>
		public static string FormatDutyCycle(RalveTroSession session)
		{
			if (session.ChannelMode == RalveTroChannelMode.Reciprocal)
				return FormatDutyCycle((int)session.WorkTime, (int)session.EvenWorkTime, (int)session.RestTime);
			else
				return FormatDutyCycle((int)session.WorkTime, (int)session.RestTime);
		}

		public static bool IsVms(this RalveTroMode mode)
		{
			return mode == RalveTroMode.Vms1 || mode == RalveTroMode.Vms2 ||
				mode == RalveTroMode.Vms3 || mode == RalveTroMode.Vms4 ||
				mode == RalveTroMode.Vms5 || mode == RalveTroMode.Vms6;
		}

		/// <summary>
		/// Returns a translation key: all six Vms modes share one key, both swallow modes share
		/// another, and None and Any give an empty string.
		/// </summary>
		public static string GetModeName(RalveTroMode mode)
		{
			if (IsVms(mode))
				return "RalveTro_Vms";
			if (mode == RalveTroMode.EtsSwallows || mode == RalveTroMode.EmgSwallows)
				return "RalveTro_Swallows";
			// Special modes without translations
			if (mode == RalveTroMode.None || mode == RalveTroMode.Any)
				return "";
			return "RalveTro_" + mode.ToString();
		}
	}
}
