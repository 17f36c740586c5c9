/*
 * The test class is also the HTTP handler behind the provider's HttpClient, so each request is
 * captured instead of sent. xUnit builds a fresh instance per test, so _sent, _setting and
 * _provider start clean each time. Several tests change _setting after the provider is built and
 * expect the provider to see the change. The last test recomputes the code by hand to pin the
 * algorithm.
 */
using GALREVAN.Framework.OneTimePassword;
using GALREVAN.Identity._2FASMS;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    // Each test is also the gateway: it keeps the requests that the provider sends.
    public class Sms2FaProviderTests : HttpMessageHandler
    {
        /// <summary>
        /// Also used as a secret on the rejection check against GetOTP.
        /// </summary>
        private const string Phone = "0912345678";
        private readonly List<HttpRequestMessage> _sent = new List<HttpRequestMessage>();
        /// <summary>
        /// $ctx.num and $ctx.msg fill the URL; the expected msg is ContentTemplate with $ctx.otp
        /// replaced, e.g. "OTP 123456".
        /// </summary>
        private readonly SMSGatewaySetting _setting = new SMSGatewaySetting { Url = "http://127.0.0.1/?num=$ctx.num&msg=$ctx.msg", ContentTemplate = "OTP $ctx.otp" };
        private readonly IdmUser _user = new IdmUser { UserName = "alice", PhoneNumber = Phone, TwoFactorSecret = "s3cret" };
        private readonly Sms2FaProvider _provider;

        public Sms2FaProviderTests()
        {
            // Passing this routes every send to SendAsync below.
            _provider = new Sms2FaProvider(_setting, new HttpClient(this));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            _sent.Add(request);
            // A default HttpResponseMessage has status 200, so every send succeeds.
            return Task.FromResult(new HttpResponseMessage());
        }

        [Fact]
        public async Task SendsToPhoneByGet()
        {
            await _provider.SendOtpSms(Phone);
            Assert.Equal(HttpMethod.Get, _sent[0].Method);
            // The space in "OTP " is escaped in the query, hence the unescape before comparing.
            Assert.Equal("?num=0912345678&msg=OTP " + _provider.GenerateOtp(Phone), Uri.UnescapeDataString(_sent[0].RequestUri.Query));
        }

        [Fact]
        public async Task SendsToUserByPostWithPayload()
        {
            // Switching to POST after construction must yield a JSON body built from Payload.
            _setting.Method = HttpMethod.Post;
            _setting.Payload = "{\"to\":\"$ctx.num\",\"text\":\"$ctx.msg\"}";
            await _provider.SendOtpSms(_user);
            Assert.Equal(HttpMethod.Post, _sent[0].Method);
            Assert.Equal("application/json", _sent[0].Content.Headers.ContentType.MediaType);
            Assert.Equal("{\"to\":\"0912345678\",\"text\":\"OTP " + _provider.GenerateOtp(_user) + "\"}", await _sent[0].Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task EverySendCarriesEachHeaderOnce()
        {
            _setting.Headers = new List<string> { "X-Key: abc" };
            await _provider.SendOtpSms(Phone);
            // Two sends on one provider must still carry the header once each, so headers must not
            // pile up across sends.
            await _provider.SendOtpSms(_user);
            Assert.All(_sent, request => Assert.Single(request.Headers.GetValues("X-Key")));
        }

        [Fact]
        public void ChecksCodeForPhone()
        {
            Assert.True(_provider.IsValid(Phone, _provider.GenerateOtp(Phone)));
            Assert.False(_provider.IsValid(Phone, "wrong"));
            // A TOTP of the phone with step 300 must not pass for that phone.
            Assert.False(_provider.IsValid(Phone, TimeBasedOneTimePassword.GetOTP(Phone, 300)));
            // While TestOtp is unset, the test pair must be rejected.
            Assert.False(_provider.IsValid(_setting.TestPhoneNumber, _setting.TestOtp));
            _setting.TestOtp = "123456";
            Assert.True(_provider.IsValid(_setting.TestPhoneNumber, _setting.TestOtp));
            // Once set, the test OTP works only for TestPhoneNumber.
            Assert.False(_provider.IsValid(Phone, _setting.TestOtp));
        }

        [Fact]
        public void ChecksCodeForUser()
        {
            Assert.True(_provider.IsValid(_user, _provider.GenerateOtp(_user)));
            Assert.False(_provider.IsValid(_user, "wrong"));
            // The test user name with TestOtp unset is rejected, even with a secret.
            Assert.False(_provider.IsValid(new IdmUser { UserName = _setting.TestUserName, TwoFactorSecret = "s" }, _setting.TestOtp));
            _setting.TestOtp = "123456";
            // After TestOtp is set, the test user passes without any secret.
            Assert.True(_provider.IsValid(new IdmUser { UserName = _setting.TestUserName }, _setting.TestOtp));
            Assert.False(_provider.IsValid(_user, _setting.TestOtp));
        }

        [Fact]
        public void CodeIsRfc6238TotpOfTheSecretBytes()
        {
            byte[] counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 300);
            Array.Reverse(counter);
            byte[] hash = HMACSHA1.HashData(Encoding.UTF8.GetBytes(_user.TwoFactorSecret), counter);
            // hash[19] is the last byte of the 20-byte SHA-1 digest.
            int offset = hash[19] & 0xf;
            // Masking the top byte with 0x7f matches the & 0x7FFFFFFF in GetOTP.
            int code = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            // This pins GenerateOtp(_user) to a 300-second step over the secret's UTF-8 bytes.
            Assert.Equal((code % 1000000).ToString("D6"), _provider.GenerateOtp(_user));
        }
    }
}
