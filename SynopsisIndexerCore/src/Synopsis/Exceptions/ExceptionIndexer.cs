/*
 * Indexer error that keeps its text and cause in public fields, not in the base exception.
 */
using System;

namespace Synopsis.Exceptions
{
	public class ExceptionIndexer : ApplicationException
	{
		public string errMessage;
		public Exception errException;

		public ExceptionIndexer(string text, Exception innerException)
		{
			errMessage=text;
			errException=innerException;
		}
	}
}
