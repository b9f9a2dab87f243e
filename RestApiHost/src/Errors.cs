using System;

namespace ActiveReports.Server.RestApi
{
    /// <summary>A request that can't be served as it is written; answered with 400.</summary>
    public class InvalidRequestException : Exception
    {
        public InvalidRequestException(string message) : base(message) { }
    }

    /// <summary>A property of the request with a value of the wrong kind; answered with 400.</summary>
    public class RestArgumentException : ArgumentException
    {
        public RestArgumentException(string paramName, string message) : base(message, paramName) { }
    }
}

namespace ActiveReports.Server.Errors
{
    /// <summary>An error the client tells by its code, sent as {Error, ErrorCode}.</summary>
    public class ArsException : Exception
    {
        public ArsException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; private set; }
    }
}
