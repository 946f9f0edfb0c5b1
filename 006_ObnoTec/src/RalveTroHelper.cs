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

		public static string FormatDutyCycle(RalveTroSession session)
		{
			if (session.ChannelMode == RalveTroChannelMode.Dual)
				return FormatDutyCycle((int)session.WorkTime, (int)session.EvenWorkTime, (int)session.RestTime);
			else
				return FormatDutyCycle((int)session.WorkTime, (int)session.RestTime);
		}

		public static bool IsVms(this RalveTroMode mode)
		{
			return mode == RalveTroMode.VMS || mode == RalveTroMode.MandibularRest ||
				mode == RalveTroMode.Microathetic || mode == RalveTroMode.Unilateral ||
				mode == RalveTroMode.LimbRest || mode == RalveTroMode.LimbProgressive;
		}

		public static string GetModeName(RalveTroMode mode)
		{
			if (IsVms(mode))
				return "RalveTro_Vms";
			if (mode == RalveTroMode.Dysphagia || mode == RalveTroMode.DysphagiaSEMG)
				return "RalveTro_Swallows";
			// Special modes without translations
			if (mode == RalveTroMode.SafeStim || mode == RalveTroMode.EasyStim)
				return "";
			return "RalveTro_" + mode.ToString();
		}
	}
}
