/*
 * Defines how long a dismissed banner stays hidden, how it is styled by severity, and which
 * condition it reports.
 */
namespace ObnoTec.Helpers.Banners
{
    public enum BannerDismissMode
    {
        UntilNextStart,
        For7Days,
        For30Days,
        Forever
    }

    public enum BannerStyle
    {
        Warning,
        Critical,
        Info
    }

    public enum BannerType
    {
        DatabaseMigration,
        MasterKeyBackup,
        DatabaseBackup
    }
}
