// Checks credentials the way the auditing suite does, and shows how it stores the password.
// Usage: Example.exe <adminUrl> <userName> <password> [<clientId> <secret> <domain>]
using System;
using SPAuditCS;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var audit = new CSpAudit())
            {
                Console.WriteLine("IsvalidCredentialsMA: " + audit.IsvalidCredentialsMA(args[1], args[2], args[0]));
                if (args.Length >= 6)
                {
                    Console.WriteLine("IsvalidCredentials: " + audit.IsvalidCredentials(args[3], args[4], args[5], args[0]));
                }
            }
            var stored = Common.EncryptString(args[2]);
            Console.WriteLine("EncryptString: " + stored);
            Console.WriteLine("DecryptString: " + Common.DecryptString(stored));
        }
    }
}
