/*
 * HTTP method names that RestfulServiceWrapper.BeginServiceCall matches with a switch on the verb.
 */
using System;

namespace pellenix.system.webservice.tunnel
{
    public class HttpVerbTypes
    {
        public const String GET = "GET";
        public const String POST = "POST";
        public const String PUT = "PUT";
        public const String DELETE = "DELETE";
    }
}
