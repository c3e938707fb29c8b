/*
 * Wraps a shared ILog for one source and forwards every call unchanged except for the class name.
 * A non-null className from the caller is passed on; otherwise the name given at construction is
 * used. LogFactory.GetLog creates one per call, so many writers share one underlying generator.
 */
using System;
using Core.Shared.Interfaces.Log;

namespace Core.Shared.Utilities.Log
{
	public sealed class LogWriter : ILog
	{
		private string ClassName { get; }
		private ILog RealWriter { get; }

		public LogWriter(string className, ILog realWriter)
		{
			ClassName = className;
			RealWriter = realWriter;
		}

		/// <summary>
		/// Example: a writer built for "Parser" sends Info(t, "x", null, a) with class "Parser",
		/// and Info(t, "x", "Lexer", a) with "Lexer".
		/// </summary>
		DateTime ILog.Info(DateTime timeStampInUTC, string message, string className, Audience audience) => RealWriter.Info(timeStampInUTC, message, className ?? ClassName, audience);
		DateTime ILog.Warning(DateTime timeStampInUTC, string message, string className, Audience audience) => RealWriter.Warning(timeStampInUTC, message, className ?? ClassName, audience);
		DateTime ILog.Error(DateTime timeStampInUTC, string message, string className, Audience audience) => RealWriter.Error(timeStampInUTC, message, className ?? ClassName, audience);
		DateTime ILog.Fatal(DateTime timeStampInUTC, string message, string className, Audience audience) => RealWriter.Fatal(timeStampInUTC, message, className ?? ClassName, audience);
		DateTime ILog.Begin(DateTime timeStampInUTC, string message, string className, Audience audience) => RealWriter.Begin(timeStampInUTC, message, className ?? ClassName, audience);
		DateTime ILog.End(DateTime timeStampInUTC, string message, string className, Audience audience) => RealWriter.End(timeStampInUTC, message, className ?? ClassName, audience);
	}
}
