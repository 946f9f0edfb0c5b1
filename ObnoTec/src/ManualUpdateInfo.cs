/*
 * The web server's reply about a manual update: the message to show, its version (compared with
 * the last dismissed one) and an optional download address.
 */
namespace ObnoTec
{
    public class ManualUpdateInfo
    {
        public string Message { get; set; }
        public int MessageVersion { get; set; }
        public string Url { get; set; }
    }
}
