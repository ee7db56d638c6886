using System;

namespace Mars.Common.Core.Logging
{
	public interface ILogger
	{
		void LogInfo(string message);

		void LogWarning(string message);

		void LogError(string message);
	}

	/// <summary>
	/// Hands out loggers that write the level, the type name and the message to the console.
	/// </summary>
	public static class LoggerFactory
	{
		public static ILogger GetLogger(Type type) => new ConsoleLogger(type.Name);

		private class ConsoleLogger : ILogger
		{
			private readonly string _name;

			public ConsoleLogger(string name) => _name = name;

			public void LogInfo(string message) => Console.WriteLine($"INFO [{_name}] {message}");

			public void LogWarning(string message) => Console.WriteLine($"WARN [{_name}] {message}");

			public void LogError(string message) => Console.Error.WriteLine($"ERROR [{_name}] {message}");
		}
	}
}
