/*
 * Declares an exception type whose constructors all pass their arguments unchanged to Exception,
 * adding no fields or behaviour of its own.
 */
namespace Velvitra.Ext.Net
{
	using System;
	using System.Runtime.Serialization;

#region class MessageException
	[ Serializable ]
	public class MessageException : Exception
    {
		public MessageException()
		{
		}

		public MessageException(string strMsg, Exception exInner) 
			: base(strMsg,exInner)
		{
		}

		public MessageException(string strMsg) 
			: base(strMsg)
		{
		}

		/// <summary>
		/// Used by the formatter to rebuild the exception during deserialization.
		/// </summary>
		protected MessageException(SerializationInfo si, StreamingContext sc) 
			: base(si, sc)
		{
		}

	
	}  
#endregion 
}
