using System;
using System.Runtime.Serialization;

namespace pellenix.system.webservice.models
{
    /// <summary>
    /// The envelope every answer of the upload and queue services comes in, read from JSON.
    /// </summary>
    [DataContract]
    public class RESTResult
    {
        [DataMember]
        public RESTResultStatus Result { get; set; }
    }

    /// <summary>
    /// Tells whether the service call succeeded and carries its message.
    /// </summary>
    [DataContract]
    public class RESTResultStatus
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public RESTResultData Data { get; set; }
    }

    /// <summary>
    /// The message of a service answer as text, with the name of the .NET type it stands for
    /// ("System.Int64", "System.UInt32" or "System.String").
    /// </summary>
    [DataContract]
    public class RESTResultData
    {
        [DataMember]
        public String MessageBodyType { get; set; }

        [DataMember]
        public String MessageBody { get; set; }
    }
}
