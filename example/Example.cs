using System;
using System.Collections.Generic;

namespace HSPI_TaskerLink
{
    // The caller's part: Example.exe <service-account.json> <phone FCM token> key=value ...
    internal static class Example
    {
        private static int Main(string[] args)
        {
            // GOOGLE_STAND_IN (such as http://127.0.0.1:8765) points Google's hosts at a stand-in.
            string standIn = Environment.GetEnvironmentVariable("GOOGLE_STAND_IN");
            if (!string.IsNullOrEmpty(standIn))
                GoogleStandIn.RouteGoogleHostsTo(standIn);
            var data = new Dictionary<string, string>();
            // Arguments after the key file and phone token are key=value pairs. The split stops at
            // the first '=', so "a=b=c" gives a → "b=c", a bare key gets "", and a repeated key
            // keeps its last value.
            for (int i = 2; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                data[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            try
            {
                Console.WriteLine(new FcmSender(args[0]).Send(args[1], data));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
