/*
 * Sends one OTP SMS through the gateway URL given as the first argument, then checks each line
 * read from standard input as a code and prints "valid" or "invalid" until input ends. With
 * exactly four arguments the code goes to a user built from phone, name and secret. Otherwise it
 * goes to the bare phone number in args[1].
 */
using GALREVAN.Identity._2FASMS;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Example
{
    public static class Program
    {
        // dotnet run --project example -- URL PHONE [USERNAME SECRET], then one code a line.
        public static async Task Main(string[] args)
        {
            var provider = new Sms2FaProvider(new SMSGatewaySetting { Url = args[0] }, new HttpClient());
            IdmUser user = null;
            // Any count other than four takes the phone path, and fewer than two arguments throws
            // on args[1].
            if (args.Length == 4)
            {
                user = new IdmUser { UserName = args[2], PhoneNumber = args[1], TwoFactorSecret = args[3] };
                await provider.SendOtpSms(user);
            }
            else
            {
                await provider.SendOtpSms(args[1]);
            }

            string code;
            while ((code = Console.ReadLine()) != null)
            {
                // user stays null on the phone path, so each check uses the same overload as the
                // send.
                bool valid = user == null ? provider.IsValid(args[1], code) : provider.IsValid(user, code);
                Console.WriteLine(valid ? "valid" : "invalid");
            }
        }
    }
}
