// Stand-in for the outside licence library KeyGenerator, which no registry serves.
// It checks nothing and makes no key: every key is refused, always.
namespace KeyGenerator
{
    public class SystemVarible
    {
        public bool IsValidate { get; set; }
        public DateTime EndDate { get; set; }
        public string SystemKey { get; set; } = "";
        public string ExtraCode { get; set; } = "";
    }

    public class KeyGeneration
    {
        public SystemVarible CheckValidLicKey(string regKey, string systemKey, string password)
        {
            return new SystemVarible { IsValidate = false, SystemKey = systemKey ?? "" };
        }
    }
}
