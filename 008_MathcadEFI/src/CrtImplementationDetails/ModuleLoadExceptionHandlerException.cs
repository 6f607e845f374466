/*
 * Extends the load exception with a second, nested exception for the case where cleanup after a
 * failed load also throws, while the original failure stays as InnerException. ToString prints the
 * type and message, then the primary and nested exceptions in marked sections. GetObjectData
 * writes NestedException under the key "NestedException" and the protected constructor reads that
 * key back, so the two must keep the same name.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace CrtImplementationDetails;

[Serializable]
internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
	private Exception nestedException;

	private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

	protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
		NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
	}

	public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
		: base(message, innerException)
	{
		NestedException = nestedException;
	}

	public Exception NestedException
	{
		get
		{
			return nestedException;
		}
		set
		{
			nestedException = value;
		}
	}

	public override string ToString()
	{
		// A null inner or nested exception prints as an empty section instead of causing an error.
		string innerText = (InnerException == null) ? string.Empty : InnerException.ToString();
		string nestedText = (NestedException == null) ? string.Empty : NestedException.ToString();
		return string.Format(formatString, GetType(), (Message == null) ? string.Empty : Message, innerText, nestedText);
	}

	[SecurityCritical]
	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("NestedException", NestedException, typeof(Exception));
	}
}
