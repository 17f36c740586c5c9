/*
 * Holds settings for sending OTP codes by SMS through an HTTP gateway, including the URL, method,
 * headers, payload, expected response code and message template, plus test values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;

public class SMSGatewaySetting
{
    /// <summary>
    /// The default URL puts the number and message in the query string as $ctx.num and $ctx.msg
    /// placeholders.
    /// </summary>
    public string Url { get; set; } = @"https://sms-gateway.example/agent/otp/sms-fake?num=$ctx.num&msg=$ctx.msg";
    public List<string> Headers { get; set; }
    public HttpMethod Method { get; set; } = HttpMethod.Get;
    public string Payload { get; set; }
    /// <summary>
    /// The expected response code is held as text, not as a number.
    /// </summary>
    public string ResponseCode { get; set; } = "200";
    public string ContentTemplate { get; set; } = @"Chào buổi sáng, Xin chào sau đây là mã OTP của bạn $ctx.otp";
    public string TestPhoneNumber { get; set; } = "0900000000";
    public string TestOtp { get; set; }
    // Keys a phone number's OTP with it; every process that checks codes needs the same value.
    public string OtpSecret { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public string TestUserName { get; set; } = "000000000000";
}
