/*
 * A cloud account's identity and stored tokens, and the Drive storage figures read for it.
 */
namespace Cloud.Classes
{
    public class CloudAccountVo
    {
        public CloudAccountType accountType { get; set; }
        public string accountName { get; set; }
        public string accountEmail { get; set; }
        public string accountNote { get; set; }
        public string r_token { get; set; }
        public string a_token { get; set; }

        // Bytes, as Drive reports them; null when Drive gives no figure (e.g. unlimited storage).
        public long? CloudBytesTotal { get; set; }
        public long? CloudBytesUsed { get; set; }
    }
}
