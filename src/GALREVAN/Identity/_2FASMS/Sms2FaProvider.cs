/*
 * Generates and checks time-based one-time passwords for two-factor sign-in, and sends them
 * through an HTTP SMS gateway that is configured entirely by settings. A code is keyed either by
 * the user's TwoFactorSecret or by OtpSecret joined with a phone number. Checking a code means
 * computing it again with the same key and time step and comparing the strings. So a code sent by
 * one SendOtpSms overload must be checked by the IsValid overload that takes the same argument
 * type.
 */
using GALREVAN.Framework.OneTimePassword;
using GALREVAN.Identity._2FA;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.Identity._2FASMS
{
    public class Sms2FaProvider : ITwoFactorAuthenticationProvider
    {
        /// <summary>
        /// Time step passed to every GetOTP call; generation and checking share it, so changing it
        /// changes every code issued.
        /// </summary>
        private const int TimeStep = 300;
        private readonly SMSGatewaySetting _smsGatewaySetting;
        private readonly HttpClient _httpClient;

        public Sms2FaProvider(SMSGatewaySetting smsGatewaySetting
            , HttpClient httpClient
            )
        {
            _smsGatewaySetting = smsGatewaySetting;
            _httpClient = httpClient;
        }

        public bool IsValid(IdmUser user, string otp)
        {
            // When TestOtp is configured, the configured test user with exactly that code is
            // accepted without computing a code.
            if (_smsGatewaySetting.TestOtp != null && user.UserName == _smsGatewaySetting.TestUserName && otp == _smsGatewaySetting.TestOtp)
            {
                return true;
            }
            // Only one freshly computed code is compared, so the result depends on the step
            // current at the moment of the call.
            return TimeBasedOneTimePassword.GetOTP(user.TwoFactorSecret, Sms2FaProvider.TimeStep) == otp;
        }

        public bool IsValid(string phoneNumber, string otp)
        {
            if (_smsGatewaySetting.TestOtp != null && phoneNumber == _smsGatewaySetting.TestPhoneNumber && otp == _smsGatewaySetting.TestOtp)
            {
                return true;
            }
            // The key is OtpSecret followed by the phone number, e.g. "S" and "+100" give "S+100",
            // so each number has its own codes.
            return TimeBasedOneTimePassword.GetOTP(_smsGatewaySetting.OtpSecret + phoneNumber, Sms2FaProvider.TimeStep) == otp;
        }

        public virtual string GenerateOtp(IdmUser user)
        {
            var otp = TimeBasedOneTimePassword.GetOTP(user.TwoFactorSecret, Sms2FaProvider.TimeStep);
            return otp;
        }

        public virtual string GenerateOtp(string phoneNumber)
        {
            var otp = TimeBasedOneTimePassword.GetOTP(_smsGatewaySetting.OtpSecret + phoneNumber, Sms2FaProvider.TimeStep);
            return otp;
        }

        public virtual async Task SendOtpSms(IdmUser user)
        {
            string otp = GenerateOtp(user);
            // Template placeholders are filled in, e.g. "Code $ctx.otp" with otp 123456 becomes
            // "Code 123456".
            string message = _smsGatewaySetting.ContentTemplate
                .Replace("$ctx.otp", otp)
                .Replace("$ctx.num", user.PhoneNumber);
            // The finished message, not the template, is placed into the URL at $ctx.msg.
            string url = _smsGatewaySetting.Url
                .Replace("$ctx.msg", message)
                .Replace("$ctx.num", user.PhoneNumber);

            var request = new HttpRequestMessage(_smsGatewaySetting.Method, url);
            if (_smsGatewaySetting.Headers != null)
            {
                foreach (var header in _smsGatewaySetting.Headers)
                {
                    // Each header is split at its first colon only, so "Authorization: Bearer a:b"
                    // gives the name "Authorization" and the value " Bearer a:b".
                    var items = header.Split(":", 2);
                    request.Headers.Add(items[0], items[1]);
                }
            }

            if (!string.IsNullOrEmpty(_smsGatewaySetting.Payload))
            {
                // The message is JSON-escaped before it goes in, so quotes or newlines in it keep
                // the payload valid JSON.
                var content = new StringContent(_smsGatewaySetting.Payload
                    .Replace("$ctx.msg", JsonEncodedText.Encode(message, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString())
                    .Replace("$ctx.num", user.PhoneNumber), Encoding.UTF8, "application/json");
                request.Content = content;
            }

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"Response status code: {response.StatusCode}");
            Console.WriteLine("Response body: " + responseBody);
            // Success means the numeric status, as text, equals ResponseCode exactly: 200 matches
            // "200", while 201 throws.
            if (((int)response.StatusCode).ToString() != _smsGatewaySetting.ResponseCode)
            {
                throw new HttpRequestException("SMS gateway answered " + response.StatusCode);
            }
        }

        /// <summary>
        /// Same flow as the user overload, but the code is derived from the phone-number key, so it
        /// must be checked with IsValid(string, string).
        /// </summary>
        public virtual async Task SendOtpSms(string phoneNumber)
        {
            string otp = GenerateOtp(phoneNumber);
            string message = _smsGatewaySetting.ContentTemplate
                .Replace("$ctx.otp", otp)
                .Replace("$ctx.num", phoneNumber);
            string url = _smsGatewaySetting.Url
                .Replace("$ctx.msg", message)
                .Replace("$ctx.num", phoneNumber);

            var request = new HttpRequestMessage(_smsGatewaySetting.Method, url);
            if (_smsGatewaySetting.Headers != null)
            {
                foreach (var header in _smsGatewaySetting.Headers)
                {
                    var items = header.Split(":", 2);
                    request.Headers.Add(items[0], items[1]);
                }
            }

            if (!string.IsNullOrEmpty(_smsGatewaySetting.Payload))
            {
                var content = new StringContent(_smsGatewaySetting.Payload
                    .Replace("$ctx.msg", JsonEncodedText.Encode(message, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString())
                    .Replace("$ctx.num", phoneNumber), Encoding.UTF8, "application/json");
                request.Content = content;
            }

            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"Response status code: {response.StatusCode}");
            Console.WriteLine("Response body: " + responseBody);
            if (((int)response.StatusCode).ToString() != _smsGatewaySetting.ResponseCode)
            {
                throw new HttpRequestException("SMS gateway answered " + response.StatusCode);
            }
        }
    }
}
