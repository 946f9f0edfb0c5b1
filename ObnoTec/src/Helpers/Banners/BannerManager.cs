/*
 * Picks the reminder banner to show: the first of BannerDefinitions.All, by Priority, whose
 * condition holds and that is not dismissed. A dismissal lasts as its DismissMode says; the time
 * of a lasting one is kept in the configuration file, one that lasts until the next start only
 * in memory.
 */
using ObnoTec.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Helpers.Banners
{
    public class BannerManager
    {
        /// <summary>
        /// Banners dismissed through this instance; checked before the stored times, so a dismissal
        /// hides its banner for the rest of the run whatever its mode.
        /// </summary>
        private readonly HashSet<BannerType> dismissedThisRun = new HashSet<BannerType>();

        public BannerDefinition GetActiveBanner()
        {
            // Lowest Priority first; a banner with no condition delegate is never chosen, and null
            // comes back when none qualifies.
            return BannerDefinitions.All
                .OrderBy(b => b.Priority)
                .FirstOrDefault(b => !IsDismissed(b) && b.IsConditionActive != null && b.IsConditionActive());
        }

        public void DismissBanner(BannerType type)
        {
            // Recorded in memory first, so even without a configuration or a matching definition
            // the banner stays hidden for this run.
            dismissedThisRun.Add(type);
            var banner = BannerDefinitions.All.FirstOrDefault(b => b.Type == type);
            if (banner == null || banner.DismissMode == BannerDismissMode.UntilNextStart || App.Config == null)
                return;

            // Saved at once so the dismissal time outlasts a restart.
            SetDismissed(type, DateTime.Now);
            App.Config.Save(FrameworkApplication.ConfigPath);
        }

        private bool IsDismissed(BannerDefinition banner)
        {
            if (dismissedThisRun.Contains(banner.Type))
                return true;

            // Without a configuration only the in-memory set counts.
            var dismissed = App.Config == null ? null : GetDismissed(banner.Type);
            if (dismissed == null)
                return false;

            switch (banner.DismissMode)
            {
                // E.g. dismissed 6 days 23 hours ago gives true; from exactly 7 days on the banner
                // can show again.
                case BannerDismissMode.For7Days: return DateTime.Now - dismissed.Value < TimeSpan.FromDays(7);
                case BannerDismissMode.For30Days: return DateTime.Now - dismissed.Value < TimeSpan.FromDays(30);
                case BannerDismissMode.Forever: return true;
                // UntilNextStart and any other mode rely only on the in-memory set.
                default: return false;
            }
        }

        private DateTime? GetDismissed(BannerType type)
        {
            switch (type)
            {
                case BannerType.DatabaseMigration: return App.Config.BannerDismissedDatabaseMigration;
                case BannerType.MasterKeyBackup: return App.Config.BannerDismissedMasterKeyBackup;
                // Every type other than the two above shares this one stored time.
                default: return App.Config.BannerDismissedDatabaseBackup;
            }
        }

        private void SetDismissed(BannerType type, DateTime time)
        {
            switch (type)
            {
                case BannerType.DatabaseMigration: App.Config.BannerDismissedDatabaseMigration = time; break;
                case BannerType.MasterKeyBackup: App.Config.BannerDismissedMasterKeyBackup = time; break;
                default: App.Config.BannerDismissedDatabaseBackup = time; break;
            }
        }
    }
}
