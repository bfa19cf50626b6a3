/*
 * Times a block of code. The constructor records the start time and Dispose logs the decoration
 * with the elapsed seconds, so wrapping work in a using block logs its duration.
 */
using System;
using log4net.Config;
using log4net;
namespace AlmeZo.CALLEDOR.Utilities.Performance
{
	/// <summary>
	/// Execute time recorder
	/// </summary>
	public class PerformanceLogger : IDisposable
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(PerformanceLogger));

		static PerformanceLogger()
		{
			// log4net takes its settings from the application configuration once, before the first
			// instance is built.
			XmlConfigurator.Configure();
		}

		private DateTime queryStartTime = DateTime.Now;
		private string Decoration = "";

		public PerformanceLogger(string decoration)
		{
			Decoration = decoration;                 
			queryStartTime = DateTime.Now;
		}
        public void Dispose()
		{
			TimeSpan ts = DateTime.Now.Subtract(queryStartTime);
			logger.InfoFormat("{0} ... {1} seconds.", Decoration, ts.TotalSeconds.ToString());
		} 
	}
}
