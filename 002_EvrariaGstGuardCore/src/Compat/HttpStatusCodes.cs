// Shim: HttpStatusCode.TooManyRequests, which net48's enum lacks (C# 14 extension member, global
// so that the fully qualified call site finds it).
using System.Net;


public static class HttpStatusCodes
{
    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }
}
