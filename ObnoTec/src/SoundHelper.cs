/*
 * Keeps four preloaded SoundPlayer instances and plays one at each work or rest change, chosen by
 * the WorkRestPrompt option. Initialize must run first. It also hooks language changes, so the
 * language-dependent work and rest sounds are reloaded each time the language changes.
 */
using System;
using System.Media;
using ObnoTec.Framework;
using ObnoTec.Localization;

namespace ObnoTec
{
	public static class SoundHelper
	{
		private static SoundPlayer workPlayer;
		private static SoundPlayer restPlayer;
		private static SoundPlayer workBeepPlayer;
		private static SoundPlayer restBeepPlayer;

		public static void Initialize()
		{
			TranslationManager.Instance.LanguageChanged += LanguageChanged;
			LanguageChanged(null, null);
		}

		/// <summary>
		/// Disposes the old work and rest players, with their streams, before reloading them. The
		/// beep players are loaded once and kept across language changes.
		/// </summary>
		private static void LanguageChanged(object sender, EventArgs e)
		{
			if (workPlayer != null) { if (workPlayer.Stream != null) workPlayer.Stream.Dispose(); workPlayer.Dispose(); }
			workPlayer = new SoundPlayer(Translate.Stream("WorkSound"));
			workPlayer.Load();
			if (restPlayer != null) { if (restPlayer.Stream != null) restPlayer.Stream.Dispose(); restPlayer.Dispose(); }
			restPlayer = new SoundPlayer(Translate.Stream("RestSound"));
			restPlayer.Load();
			if (workBeepPlayer == null || restBeepPlayer == null)
			{
				workBeepPlayer = new SoundPlayer(Translate.Stream("WorkBeepSound"));
				workBeepPlayer.Load();
				restBeepPlayer = new SoundPlayer(Translate.Stream("RestBeepSound"));
				restBeepPlayer.Load();
			}
		}

		public static void PlayWorkRestSound(bool work)
		{
			// Off plays nothing; Sound uses the beep players; any other setting uses the
			// translated work or rest sounds.
			if (App.Options.WorkRestPrompt != WorkRestPrompt.Off)
				(App.Options.WorkRestPrompt == WorkRestPrompt.Sound ?
				(work ? workBeepPlayer : restBeepPlayer) :
				(work ? workPlayer : restPlayer)).Play();
		}
	}
}
