/*
 * One keyring record that ApiKeyStore loads and saves; an empty Server marks a bare, unscoped key.
 */
namespace LantaNex.Common
{
    internal class ApiKeyEntry
    {
        public string ApiKey { get; set; }
        public int OrgId { get; set; }
        public string OrgName { get; set; }
        public string SavedAt { get; set; }
        public string Server { get; set; }
    }
}
