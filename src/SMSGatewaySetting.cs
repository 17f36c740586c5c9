using System.Collections.Generic;
using System.Net.Http;

public class SMSGatewaySetting
{
    public string Url { get; set; } = @"https://sms-gateway.example/agent/otp/sms-fake?num=$ctx.num&msg=$ctx.msg";
    public List<string> Headers { get; set; }
    public HttpMethod Method { get; set; } = HttpMethod.Get;
    public string Payload { get; set; }
    public string ResponseCode { get; set; } = "200";
    public string ContentTemplate { get; set; } = @"Chào buổi sáng, Xin chào sau đây là mã OTP của bạn $ctx.otp";
    public string TestPhoneNumber { get; set; } = "0900000000";
    public string TestOtp { get; set; } = "<test-otp>";
    public string TestUserName { get; set; } = "000000000000";
}
