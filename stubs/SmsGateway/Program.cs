// Stand-in for the outside SMS gateway: it delivers nothing, it prints each SMS it is sent and answers 200.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SmsGateway
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                Console.WriteLine($"{request.HttpMethod} num={request.QueryString["num"]} msg={request.QueryString["msg"]} {body}");
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("accepted"));
                context.Response.Close();
            }
        }
    }
}
