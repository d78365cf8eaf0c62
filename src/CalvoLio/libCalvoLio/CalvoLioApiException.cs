using System;

namespace CalvoLio.libCalvoLio
{
	[Serializable]
	public class CalvoLioApiException : System.ApplicationException
	{
	    /// <summary>
	    /// Code stays 0, and Stat and CalvoLioMessage null, when a constructor without them is
	    /// used.
	    /// </summary>
	    public int Code;
	    public String Stat;
	    public String CalvoLioMessage;
	    
		public CalvoLioApiException()
		{
		}
		
		public CalvoLioApiException(string message):base(message)
		{
		}

		public CalvoLioApiException(string message, int code, string stat, string calvoLioMessage)
            : base(message)
		{
            Code = code;
            Stat = stat;
            CalvoLioMessage = calvoLioMessage;
		}

		public CalvoLioApiException(string message, System.Exception inner)
            :base(message, inner)
		{
		}
		
        public CalvoLioApiException(string message, System.Exception inner, int code, string stat, string calvoLioMessage)
            : base(message, inner)
		{
            Code = code;
            Stat = stat;
            CalvoLioMessage = calvoLioMessage;
		}

        /// <summary>
        /// Only the base exception state is restored here, so Code, Stat and CalvoLioMessage come
        /// back as 0 and null after deserialization.
        /// </summary>
        protected CalvoLioApiException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
