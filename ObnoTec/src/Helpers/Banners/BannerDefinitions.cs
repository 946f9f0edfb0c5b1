/*
 * Holds the three reminder banners (migration, master-key backup and database backup) as one
 * static list in ascending Priority order. Each condition is a lambda that reads App and Database
 * state only when invoked, so the same definitions reflect the current settings at every call. All
 * three conditions return false while App.IsRemote is true. The list is readonly only as a
 * reference, so changes to its items are seen by every user of All.
 */
using System.Collections.Generic;

namespace ObnoTec.Helpers.Banners
{
    /// <summary>
    /// Centralized banner definitions
    /// </summary>
    public static class BannerDefinitions
    {
        /// <summary>
        /// The backup banner shows only when strictly more than this many days have passed since
        /// the last backup. For example, 30.5 days shows it and exactly 30 does not, and a backup
        /// date that was never recorded shows it at once.
        /// </summary>
        private const int BackupReminderDays = 30;
        
        /// <summary>
        /// All banner definitions in priority order
        /// </summary>
        public static readonly List<BannerDefinition> All = new List<BannerDefinition>
        {
            // Database Migration Banner (Highest Priority)
            new BannerDefinition
            {
                // Shown only while the open database uses the legacy connection; the null check
                // keeps the condition false before Database.Instance exists.
                Type = BannerType.DatabaseMigration,
                Priority = 1,
                Style = BannerStyle.Warning,
                Icon = "⚠",
                MessageKey = "BannerDatabaseMigration",
                PrimaryButtonKey = "BannerMigrateNow",
                DismissButtonKey = "BannerRemindLater",
                DismissMode = BannerDismissMode.For7Days,
                PrimaryActionMethod = "MigrateOldDatabaseFormat",
                IsConditionActive = () => !App.IsRemote && Database.Instance != null && Database.Instance.UsesLegacyConnection
            },
            
            // Master Key Backup Banner (Critical)
            new BannerDefinition
            {
                Type = BannerType.MasterKeyBackup,
                Priority = 2,
                Style = BannerStyle.Critical,
                Icon = "🔑",
                MessageKey = "BannerMasterKeyBackup",
                PrimaryButtonKey = "BannerBackupNow",
                DismissButtonKey = "BannerRemindLater",
                DismissMode = BannerDismissMode.For30Days,
                PrimaryActionMethod = "ShowRecoveryKey",
                IsConditionActive = () => !App.IsRemote && 
                                        SecureConfigurationManager.IsInitialized() && 
                                        App.Options != null && 
                                        !App.Options.MasterKeyBackedUp
            },
            
            // Regular Database Backup Banner
            new BannerDefinition
            {
                Type = BannerType.DatabaseBackup,
                Priority = 3,
                Style = BannerStyle.Info,
                Icon = "💾",
                MessageKey = "BannerDatabaseBackup",
                PrimaryButtonKey = "BannerBackupNow",
                DismissButtonKey = "BannerRemindLater",
                DismissMode = BannerDismissMode.For7Days,
                PrimaryActionMethod = "BackupData",
                IsConditionActive = () => !App.IsRemote && 
                                        App.Options != null && 
                                        (App.Options.LastDatabaseBackupDate == null ||
                                         (System.DateTime.Now - App.Options.LastDatabaseBackupDate.Value).TotalDays > BackupReminderDays)
            }
        };
    }
}
